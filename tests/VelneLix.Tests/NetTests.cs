using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VelneLix;
using Xunit;

// The network code against the local stand-ins; run inside stubs/env.sh, where the DNS stand-in
// answers on 127.0.0.1 and 127.0.0.2 (port 53) and VELNELIX_NET points the public addresses here.
public class NetTests
{
    [Fact]
    public void Benchmark_RanksLocalServers_LostOneMinusOne()
    {
        var list = new List<DnsProvider> { new DnsProvider("a", "127.0.0.1", "127.0.0.1"),
            new DnsProvider("b", "127.0.0.2", "127.0.0.2"), new DnsProvider("lost", "127.0.0.3", "127.0.0.3") };
        Net.Benchmark(list);
        Assert.True(list[0].Ms >= 0 && list[1].Ms >= 0, list[0].Ms + " " + list[1].Ms);
        Assert.Equal(-1, list[2].Ms);
    }

    // A reply carrying another query's ID is refused (-1); the one with the query's ID is timed.
    [Theory, InlineData(false), InlineData(true)]
    public void QueryMs_AcceptsOnlyTheQueryId(bool wrongId)
    {
        using (var server = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 53)))
        {
            var t = new Thread(() =>
            {
                IPEndPoint from = null;
                byte[] q = server.Receive(ref from);
                // Flipping every bit of the first ID byte makes the ID differ. Setting the top bit
                // of byte 2 marks the packet as a response, as the DNS header defines.
                if (wrongId) q[0] ^= 0xFF;
                q[2] |= 0x80;
                server.Send(q, q.Length, from);
            });
            t.Start();
            double ms = Net.QueryMs("127.0.0.4", "example.com");
            t.Join();
            Assert.Equal(wrongId, ms < 0);
        }
    }

    [Fact]
    public void PingAndTrace_Loopback()
    {
        var r = Net.PingMany(IPAddress.Loopback, 3, null);
        Assert.Equal(3, r.Received);
        Assert.Equal(0, r.LossPct);
        var hops = new List<string>();
        Net.Trace(IPAddress.Loopback, 5, hops.Add);
        // Loopback is reached in one hop, whose line ends with the address.
        Assert.Equal("127.0.0.1", hops.Single().Split(' ').Last());
    }
}

// SetDns / AutoDns through the netsh stand-in, whose adapter settings are read back from its state.
[Collection("Backup")]
public class DnsSettingTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "velnelix-dns-" + Guid.NewGuid().ToString("N"));
    readonly List<string> log = new List<string>();

    public DnsSettingTests()
    {
        Directory.CreateDirectory(dir);
        Backup.OverridePath = Path.Combine(dir, "backup.tsv");
    }

    public void Dispose()
    {
        Backup.OverridePath = null;
        Directory.Delete(dir, true);
    }

    static string Netsh() { return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("VELNELIX_STATE"), "netsh.json")); }

    [Fact]
    public void SetDns_ThenAuto_ChangesEveryAdapterAndBacksUp()
    {
        var n = Net.ActiveAdapters().First();
        Net.SetDns(new DnsProvider("Local", "127.0.0.1", "127.0.0.2"), log.Add);
        // Each adapter gets its own log line, indented by two spaces.
        Assert.Contains("  " + n.Name + ": DNS 127.0.0.1, 127.0.0.2", log);
        Assert.Contains("\"static\"", Netsh());
        Net.AutoDns(log.Add);
        Assert.Contains("  " + n.Name + ": DNS automático (da operadora)", log);
        Assert.Contains("\"dhcp\"", Netsh());
        // Setting the DNS and then resetting it leaves a single backup entry.
        Assert.Equal(1, Backup.Count);
    }

    [Fact]
    public void SetDns_RefusedByNetsh_LogsTheError()
    {
        Net.SetDns(new DnsProvider("Bad", "999.1.1.1", "1.0.0.1"), log.Add);
        Assert.Contains(log, l => l.EndsWith(": erro ao trocar o DNS: The parameter is incorrect."));
    }
}
