using System.Management;
using System.Runtime.InteropServices;
using static VelneLix.Core.Sys.Native;

namespace VelneLix.Core.Sys;

/// <summary>One reading of CPU and memory use.</summary>
public sealed record SystemSample(double CpuPercent, double RamPercent, double RamUsedGb, double RamTotalGb);

/// <summary>Hardware names; empty when Windows doesn't say.</summary>
public sealed record HardwareInfo(string Cpu, string Gpu, string Os);

/// <summary>Live CPU and RAM use, and the names of the main hardware.</summary>
public sealed class SystemMonitor
{
    /// <summary>Read once per process through WMI; the hardware doesn't change while the app runs.</summary>
    private static readonly Lazy<HardwareInfo> _hardware = new(() =>
        new(Wmi("Win32_Processor", "Name"), Wmi("Win32_VideoController", "Name"), Wmi("Win32_OperatingSystem", "Caption")));

    public static HardwareInfo Hardware => _hardware.Value;

    /// <summary>System times at the previous sample; CPU use is the busy share of the time since.</summary>
    private ulong _idle, _total;

    /// <summary>The first sample has nothing to compare with, so its CPU reads 0.</summary>
    public SystemSample Sample()
    {
        double cpu = 0;
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            ulong total = kernel + user, spent = total - _total;
            if (_total != 0 && spent > 0) cpu = 100.0 * (spent - (idle - _idle)) / spent;
            (_idle, _total) = (idle, total);
        }
        var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref m) || m.TotalPhys == 0) return new(cpu, 0, 0, 0);
        const double Gb = 1024d * 1024 * 1024;
        return new(cpu, 100.0 * (m.TotalPhys - m.AvailPhys) / m.TotalPhys, (m.TotalPhys - m.AvailPhys) / Gb, m.TotalPhys / Gb);
    }

    /// <summary>The first instance's property, trimmed.</summary>
    private static string Wmi(string cls, string prop)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            foreach (var obj in searcher.Get()) return (obj[prop] as string ?? "").Trim();
        }
        catch (Exception ex) { Log.Warn(ex, "hardware: {Class} unavailable", cls); }
        return "";
    }
}
