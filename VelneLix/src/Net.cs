/*
 * Network measurement, DNS switching and maintenance tasks. A host is resolved, optionally
 * redirected through Local and Here, and then measured in one of three ways: repeated ICMP pings,
 * a trace that steps the TTL up by one, or hand-built UDP DNS queries that Benchmark uses to rank
 * each provider by its median time. The DNS setters choose adapters through ActiveAdapters, pass
 * each adapter's NameServer registry value to Backup.SaveReg before changing it with netsh, and
 * flush the resolver cache afterwards; ReapplyDnsFromRegistry reads that same value back. Tools
 * lifts the restore-point frequency limit only around one checkpoint call and empties the temp
 * folders file by file.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelneLix
{
    // ----- DNS ------------------------------------------------------
    static class Net
    {
        /// <summary>
        /// Registry prefix; appending an adapter's Id gives that adapter's key, whose NameServer
        /// value is backed up and reapplied below.
        /// </summary>
        const string IFS = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
        /// <summary>
        /// Each provider is queried twice per entry, and the entry count also sets the minimum
        /// number of successful answers: 8 of the 16 attempts.
        /// </summary>
        static readonly string[] Domains = { "google.com", "youtube.com", "discord.com", "steampowered.com",
                                    "riotgames.com", "epicgames.com", "twitch.tv", "microsoft.com" };
        /// <summary>
        /// Created once, so query IDs come from one sequence instead of from new time-seeded
        /// instances that could repeat within the same tick.
        /// </summary>
        static readonly Random Rnd = new Random();
        /// <summary>
        /// VELNELIX_NET names an address of this machine (127.0.0.1 with the stand-ins). When it is
        /// set, every address outside this machine that the code pings, traces or queries, and every
        /// name it resolves, becomes that address, so nothing is sent beyond this machine.
        /// </summary>
        static readonly string Here = Environment.GetEnvironmentVariable("VELNELIX_NET");
        /// <summary>
        /// Addresses pass through unchanged when Here is unset or when they are loopback; any other
        /// address is replaced by Here parsed as an address, and Parse throws FormatException if
        /// Here is not one.
        /// </summary>
        static IPAddress Local(IPAddress ip) { return Here == null || IPAddress.IsLoopback(ip) ? ip : IPAddress.Parse(Here); }

        /// <summary>
        /// Returns a new list on each call, so the Ms values Benchmark writes into one list do not
        /// carry over to the next.
        /// </summary>
        public static List<DnsProvider> Providers()
        {
            return new List<DnsProvider>
            {
                new DnsProvider("Cloudflare","1.1.1.1","1.0.0.1"),
                new DnsProvider("Google","8.8.8.8","8.8.4.4"),
                new DnsProvider("Quad9","9.9.9.9","149.112.112.112"),
                new DnsProvider("OpenDNS","208.67.222.222","208.67.220.220"),
                new DnsProvider("AdGuard","94.140.14.14","94.140.15.15"),
                new DnsProvider("Control D","76.76.2.0","76.76.10.0"),
                new DnsProvider("CleanBrowsing","185.228.168.9","185.228.169.9"),
                new DnsProvider("Comodo","8.26.56.26","8.20.247.20")
            };
        }

        // resolve um host (jogo ou IP) para IPAddress
        public static IPAddress Resolve(string host)
        {
            // Trimmed first so pasted text with surrounding spaces still parses as an address.
            host = host.Trim();
            IPAddress ip;
            // A literal address skips DNS entirely but still goes through Local.
            if (IPAddress.TryParse(host, out ip)) return Local(ip);
            // While redirection is active, no name is ever looked up: every name maps to the Here
            // address.
            if (Here != null) return IPAddress.Parse(Here);
            // An unknown name makes GetHostAddresses throw, and the exception reaches the caller.
            var all = Dns.GetHostAddresses(host);
            // Prefers the first IPv4 result; when none is IPv4 it falls back to the first address
            // of any family, and First throws if the array is empty.
            return all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.First();
        }

        // --- Ping ---
        public static PingResult PingMany(IPAddress ip, int count, Action<int, long> each)
        {
            // Sends count echo requests one after another and passes each reply time, or -1 for a
            // loss, to each with a 1-based index so progress can be shown. If count is 0 or less,
            // nothing is sent and the result keeps its defaults.
            var r = new PingResult();
            var times = new List<long>();
            using (var p = new Ping())
            {
                for (int i = 0; i < count; i++)
                {
                    r.Sent++;
                    long ms = -1;
                    try
                    {
                        // Each request has a 1000 ms timeout; a timeout, any status other than
                        // Success, or an exception such as having no network all count as lost.
                        var rep = p.Send(ip, 1000);
                        if (rep.Status == IPStatus.Success) ms = rep.RoundtripTime;
                    }
                    catch { }
                    // Only successful replies enter times, so the statistics below ignore losses.
                    if (ms >= 0) { times.Add(ms); r.Received++; }
                    if (each != null) each(i + 1, ms);
                    // The pause makes the call block for at least count × 150 ms plus the round
                    // trips; for example, 10 pings take 1.5 s or more.
                    Thread.Sleep(150);
                }
            }
            // Avg, Min, Max and Jitter are set only when at least one reply arrived.
            if (times.Count > 0)
            {
                r.Avg = times.Average();
                r.Min = times.Min();
                r.Max = times.Max();
                double jit = 0;
                // Jitter is the mean absolute difference between consecutive successful times: for
                // 20, 30 and 25 ms it is (10 + 5) / 2 = 7.5 ms. Lost pings are skipped, so the
                // replies on either side of a loss are compared directly, and a single reply gives
                // 0.
                for (int i = 1; i < times.Count; i++) jit += Math.Abs(times[i] - times[i - 1]);
                r.Jitter = times.Count > 1 ? jit / (times.Count - 1) : 0;
            }
            return r;
        }

        // --- Traceroute (ICMP, igual ao tracert) ---
        public static void Trace(IPAddress ip, int maxHops, Action<string> line)
        {
            var buf = new byte[32];
            using (var p = new Ping())
            {
                // Each pass raises the TTL by one, so the router at that hop distance answers with
                // TtlExpired; the loop ends early once the destination itself replies with
                // Success.
                for (int ttl = 1; ttl <= maxHops; ttl++)
                {
                    PingReply rep = null;
                    var sw = Stopwatch.StartNew();
                    // Sent with a 32-byte payload, dontFragment set and a 1500 ms timeout; an
                    // exception leaves rep null, which is reported the same way as a timeout.
                    try { rep = p.Send(ip, 1500, buf, new PingOptions(ttl, true)); } catch { }
                    sw.Stop();
                    if (rep == null || (rep.Status != IPStatus.Success && rep.Status != IPStatus.TtlExpired))
                    {
                        line(string.Format("{0,3}       *    sem resposta (normal em alguns roteadores)", ttl));
                    }
                    else
                    {
                        // For a TtlExpired reply, the stopwatch time measured around Send is shown
                        // instead of RoundtripTime.
                        long rtt = rep.Status == IPStatus.Success ? rep.RoundtripTime : sw.ElapsedMilliseconds;
                        // The hop number is right-aligned in 3 columns and the time in 5, followed
                        // by the address that answered.
                        line(string.Format("{0,3}  {1,5} ms   {2}", ttl, rtt, rep.Address));
                        if (rep.Status == IPStatus.Success) break;
                    }
                }
            }
        }

        // --- Benchmark DNS via protocolo DNS em UDP (teste real) ---
        static byte[] Query(string domain)
        {
            // Builds a DNS query for an A record in class IN: a 12-byte header followed by a
            // single question.
            var buf = new List<byte>();
            // Random 2-byte transaction ID; QueryMs compares it with the ID in the reply.
            byte[] id = new byte[2]; Rnd.NextBytes(id);
            buf.AddRange(id);
            // Flags 0x0100 set only the recursion-desired bit; the question count is 1 and the
            // answer, authority and additional counts are 0.
            buf.AddRange(new byte[] { 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 }); // flags, QD=1
            // Each label becomes a length byte followed by its ASCII bytes; for example, a.bc is
            // encoded as 1,'a',2,'b','c' and then the terminating 0.
            foreach (var label in domain.Split('.'))
            {
                buf.Add((byte)label.Length);
                buf.AddRange(Encoding.ASCII.GetBytes(label));
            }
            buf.Add(0);                    // fim do nome
            // QTYPE 1 (A) and QCLASS 1 (IN), two bytes each.
            buf.AddRange(new byte[] { 0, 1, 0, 1 }); // A, IN
            return buf.ToArray();
        }

        /// <summary>
        /// Times one query round trip in milliseconds and returns -1 when the reply is shorter than
        /// a header or carries another ID. Socket errors, including the 1500 ms receive timeout,
        /// and a server string that does not parse propagate to the caller.
        /// </summary>
        public static double QueryMs(string server, string domain)
        {
            byte[] q = Query(domain);
            using (var u = new UdpClient())
            {
                u.Client.ReceiveTimeout = 1500;
                // Connect fixes the remote end, so Receive accepts datagrams only from that server
                // on port 53; the address goes through Local first.
                u.Connect(Local(IPAddress.Parse(server)), 53);
                // The stopwatch starts just before Send, so building the packet and setting up the
                // socket are not timed.
                var sw = Stopwatch.StartNew();
                u.Send(q, q.Length);
                IPEndPoint ep = null;
                var resp = u.Receive(ref ep);
                sw.Stop();
                // Only the ID is checked, not the response code or the answers, so an error reply
                // still counts as a valid time.
                if (resp.Length < 12 || resp[0] != q[0] || resp[1] != q[1]) return -1;
                return sw.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Sends 16 queries per provider, two per domain, to the primary address P only, and writes
        /// the median into Ms. Queries run one at a time, so a provider that never answers can
        /// block for 16 × 1.5 s = 24 s.
        /// </summary>
        public static void Benchmark(List<DnsProvider> list)
        {
            foreach (var prov in list)
            {
                var samples = new List<double>();
                foreach (var d in Domains)
                    for (int t = 0; t < 2; t++)
                        try { double ms = QueryMs(prov.P, d); if (ms >= 0) samples.Add(ms); } catch { }
                // Fewer than 8 successes out of 16 marks the provider as failed with -1.
                if (samples.Count < Domains.Length) { prov.Ms = -1; continue; }
                samples.Sort();
                // Upper median: with 10 samples, index 5 (the sixth smallest) is taken, so one
                // slow outlier does not move the result.
                prov.Ms = samples[samples.Count / 2];
            }
        }

        // --- DNS atual (IPv4) ---
        public static List<NetworkInterface> ActiveAdapters()
        {
            // Keeps adapters that are up, are neither loopback nor tunnel, and have an IPv4
            // gateway other than the unspecified address; adapters without such a route are never
            // touched by the DNS setters.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && n.GetIPProperties().GatewayAddresses.Any(g =>
                                 g.Address.AddressFamily == AddressFamily.InterNetwork
                                 && !g.Address.Equals(IPAddress.Any))).ToList();
        }

        public static List<string> CurrentDns()
        {
            // A list with a Contains check keeps adapter order while skipping duplicate servers;
            // IPv6 DNS servers are left out.
            var set = new List<string>();
            foreach (var ip in ActiveAdapters()
                     .SelectMany(n => n.GetIPProperties().DnsAddresses)
                     .Where(i => i.AddressFamily == AddressFamily.InterNetwork))
            {
                var s = ip.ToString();
                if (!set.Contains(s)) set.Add(s);
            }
            return set;
        }

        /// <summary>
        /// servers needs at least one entry: the first replaces the adapter's list as primary, and
        /// each further entry is appended at position i + 1; validate=no skips netsh's check of the
        /// address.
        /// </summary>
        static void SetStatic(NetworkInterface n, IList<string> servers, Action<string> log)
        {
            string o;
            int rc = Sys.Run("netsh.exe", "interface ipv4 set dnsservers name=\"" + n.Name
                + "\" source=static address=" + servers[0] + " register=primary validate=no", out o);
            // Extra servers are added only if the first command succeeded, and their exit codes
            // are ignored, so the log line reflects only the first command.
            for (int i = 1; rc == 0 && i < servers.Count; i++)
                Sys.Run("netsh.exe", "interface ipv4 add dnsservers name=\"" + n.Name
                    + "\" address=" + servers[i] + " index=" + (i + 1) + " validate=no", out o);
            log(rc == 0 ? "  " + n.Name + ": DNS " + string.Join(", ", servers.ToArray())
                        : "  " + n.Name + ": erro ao trocar o DNS: " + o.Trim());
        }

        static void SetAuto(NetworkInterface n, Action<string> log)
        {
            string o;
            // source=dhcp returns the DNS list to whatever DHCP supplies.
            int rc = Sys.Run("netsh.exe", "interface ipv4 set dnsservers name=\"" + n.Name + "\" source=dhcp", out o);
            log(rc == 0 ? "  " + n.Name + ": DNS automático (da operadora)" : "  " + n.Name + ": erro: " + o.Trim());
        }

        /// <summary>
        /// Clears the resolver cache so that names cached through the old servers are looked up
        /// again; the exit code is ignored.
        /// </summary>
        static void Flush() { string o; Sys.Run("ipconfig.exe", "/flushdns", out o); }

        public static void SetDns(DnsProvider p, Action<string> log)
        {
            // For each active adapter, the NameServer value is handed to Backup before netsh
            // replaces it; then both provider addresses are set.
            foreach (var n in ActiveAdapters())
            {
                Backup.SaveReg(IFS + n.Id, "NameServer");
                SetStatic(n, new[] { p.P, p.S }, log);
            }
            Flush();
        }

        public static void AutoDns(Action<string> log)
        {
            // Same sequence as SetDns, but each adapter is switched to DHCP-supplied DNS.
            foreach (var n in ActiveAdapters())
            {
                Backup.SaveReg(IFS + n.Id, "NameServer");
                SetAuto(n, log);
            }
            Flush();
        }

        // Reaplica o DNS salvo no Registro
        public static void ReapplyDnsFromRegistry(Action<string> log)
        {
            object v; RegistryValueKind k;
            foreach (var n in ActiveAdapters())
            {
                // A missing value is read as empty. Separators may be commas or spaces: a value
                // holding two addresses gives two static servers, and an empty value switches the
                // adapter to DHCP.
                string ns = Reg.TryGet(IFS + n.Id, "NameServer", out v, out k) ? Convert.ToString(v) : "";
                var list = ns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (list.Count == 0) SetAuto(n, log);
                else SetStatic(n, list, log);
            }
            Flush();
        }
    }

    // ----- Limpeza e ponto de restauração ---------------------------
    static class Tools
    {
        /// <summary>
        /// Sets the creation-frequency value to 0 only for one Checkpoint-Computer run; the finally
        /// block restores the saved value with its original kind, or deletes the value if it did
        /// not exist, even when PowerShell fails.
        /// </summary>
        public static void CreateRestorePoint(Action<string> log)
        {
            // o Windows limita a 1 por dia; remove o limite no registro e depois volta o valor original.
            log("Criando ponto de restauração do Windows...");
            const string key = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
            object orig; RegistryValueKind okind;
            bool had = Reg.TryGet(key, "SystemRestorePointCreationFrequency", out orig, out okind);
            try
            {
                using (var k = Reg.Open(key, true))
                    k.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord);
                string o;
                // Protection is enabled on the system drive first, and a restore point is then
                // created with the name shown in the list.
                int rc = Sys.Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command " +
                    "\"Enable-ComputerRestore -Drive ($env:SystemDrive + '\\'); Checkpoint-Computer " +
                    "-Description 'VelneLix' -RestorePointType MODIFY_SETTINGS\"", out o);
                // Any output text counts as failure even with exit code 0, and that text is logged
                // as the reason.
                log(rc == 0 && o.Trim().Length == 0 ? "  ponto de restauração criado."
                    : "  não foi possível criar o ponto de restauração: " + o.Trim());
            }
            finally
            {
                using (var k = Reg.Open(key, true))
                    if (had) k.SetValue("SystemRestorePointCreationFrequency", orig, okind);
                    else k.DeleteValue("SystemRestorePointCreationFrequency", false);
            }
        }

        public static void CleanTemp(Action<string> log)
        {
            log("Limpando arquivos temporários...");
            long total = 0; int removed = 0;
            // The user temp path and the Windows Temp folder; Distinct, ignoring case, drops the
            // second when both are the same folder.
            var dirs = new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") }
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in dirs)
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var f in FilesIn(dir))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        // The length is read before Delete; resetting attributes to Normal lets
                        // read-only files be removed. Files in use throw and are skipped, so only
                        // bytes actually deleted are counted.
                        long len = fi.Length; fi.Attributes = FileAttributes.Normal; fi.Delete();
                        total += len; removed++;
                    }
                    catch { }
                }
                // Passing true keeps the temp folder itself and removes only the empty folders
                // below it.
                RemoveEmptyDirs(dir, true);
            }
            // 1048576 is 1024², converting bytes to MB; for example, 5242880 bytes is shown as
            // 5.0.
            log(string.Format("  {0} arquivos removidos, {1:0.0} MB liberados.", removed, total / 1048576.0));
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack instead of recursion. Folders that
        /// cannot be listed add nothing; if only the subfolder listing fails, that folder's files
        /// are still returned. The walk is lazy, so files are deleted while it continues.
        /// </summary>
        static IEnumerable<string> FilesIn(string dir)
        {
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                string[] files = new string[0], subs = new string[0];
                try { files = Directory.GetFiles(d); subs = Directory.GetDirectories(d); } catch { }
                foreach (var f in files) yield return f;
                foreach (var s in subs) stack.Push(s);
            }
        }

        /// <summary>
        /// Post-order: subfolders are handled first, so a folder emptied in the same pass can then
        /// be removed; Delete with recursive set to false fails on non-empty folders, which are
        /// left in place.
        /// </summary>
        static void RemoveEmptyDirs(string dir, bool root)
        {
            string[] subs = new string[0];
            try { subs = Directory.GetDirectories(dir); } catch { }
            foreach (var s in subs) RemoveEmptyDirs(s, false);
            if (!root) { try { Directory.Delete(dir, false); } catch { } }
        }
    }
}
