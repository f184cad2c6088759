using System.Runtime.InteropServices;

namespace VelneLix.Core.Sys;

/// <summary>The native Windows calls Core makes.</summary>
internal static class Native
{
    /// <summary>Requests (set) or releases the timer resolution, in 100 ns units. Returns 0 (STATUS_SUCCESS) on success.</summary>
    [DllImport("ntdll.dll")]
    public static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

    /// <summary>Idle, kernel (idle included) and user time of all CPUs, in 100 ns units.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    [StructLayout(LayoutKind.Sequential)]
    public struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
}
