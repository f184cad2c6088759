/*
 * Each request the server receives adds a line to license.log under VELNELIX_STATE, which is how
 * these tests check what was sent. Stored reads a saved licence value from the registry, or
 * returns null.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using VelneLix;
using Xunit;

// License.Activate against the licence stand-in (VELNELIX_LICENSE_SERVER, stubs/env.sh), which
// refuses every activation: the licence stays inactive and no token is stored.
public class LicenseTests
{
    static string Stored(string name)
    {
        object v; RegistryValueKind k;
        return Reg.TryGet(@"HKCU\Software\VelneLix", name, out v, out k) ? Convert.ToString(v) : null;
    }

    [Theory, InlineData("comprador@exemplo.com", "Não encontramos uma compra com este e-mail."), InlineData(" @ ", "E-mail inválido.")]
    public void Activate_Refused_StaysInactive(string email, string message)
    {
        string token = Stored("License"), saved = Stored("LicenseEmail");
        Assert.StartsWith(message, License.Activate(email));
        Assert.False(License.Active);
        Assert.Equal(token, Stored("License"));
        Assert.Equal(saved, Stored("LicenseEmail"));
        string last = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("VELNELIX_STATE"), "license.log")).Last();
        // The log line carries the trimmed e-mail, so " @ " reaches the server as "@", along with
        // this machine's id.
        Assert.Contains("email=" + email.Trim() + " machine=" + License.MachineId(), last);
    }

    static int Requests()
    {
        string f = Path.Combine(Environment.GetEnvironmentVariable("VELNELIX_STATE"), "license.log");
        return File.Exists(f) ? File.ReadAllLines(f).Length : 0;
    }

    // Without an e-mail nothing is sent to the server.
    [Theory, InlineData(null), InlineData(""), InlineData("   "), InlineData("sem-arroba.com")]
    public void Activate_WithoutEmail_AsksForIt(string email)
    {
        int before = Requests();
        // Null, blank text or an address without @ is refused locally, so the log length does not
        // change.
        Assert.Equal("Digite o e-mail usado na compra.", License.Activate(email));
        Assert.Equal(before, Requests());
    }
}
