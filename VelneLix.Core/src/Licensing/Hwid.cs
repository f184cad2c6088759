/*
 * Produces a per-machine fingerprint by joining a fixed prefix, the registry MachineGuid and the
 * first processor's ProcessorId with '|', then hashing that UTF-8 text with SHA-256 into lowercase
 * hex. A source that cannot be read is logged and left empty, so a hash is still produced from
 * whatever remains.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VelneLix.Core.Licensing;

/// <summary>Machine fingerprint: a local hash of MachineGuid + CPU ID. Only this opaque hash
/// leaves the machine.</summary>
public static class Hwid
{
    /// <summary>
    /// Compute runs once per process, on the first read of Value.
    /// </summary>
    private static readonly Lazy<string> _value = new(Compute);

    public static string Value => _value.Value;

    /// <summary>Human-readable label for this machine, at most 60 characters.</summary>
    public static string Label =>
        Environment.MachineName.Length <= 60 ? Environment.MachineName : Environment.MachineName[..60];

    private static string Compute()
    {
        var sb = new StringBuilder("velnelix|");
        try
        {
            // The 64-bit view makes a 32-bit process read the real key rather than its redirected
            // copy.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            sb.Append(key?.GetValue("MachineGuid") as string ?? "");
        }
        catch (Exception ex) { Log.Warn(ex, "hwid: MachineGuid unavailable"); }
        sb.Append('|');
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var obj in searcher.Get())
            {
                sb.Append(obj["ProcessorId"] as string ?? "");
                // Only the first processor is used, so a multi-socket machine still yields one ID.
                break;
            }
        }
        catch (Exception ex) { Log.Warn(ex, "hwid: ProcessorId unavailable"); }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
