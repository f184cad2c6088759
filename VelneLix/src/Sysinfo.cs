/*
 * Hardware and memory probes. Hw reads the thread count, build number, battery presence and RAM.
 * It also asks WMI for the system disk type and the BitLocker state, caching both in static fields
 * after the first query. Summary joins these into one display line. Mem wraps GlobalMemoryStatusEx
 * and ntdll calls: it first enables a token privilege, then reads the free and standby page
 * counters or purges the standby list. AutoPurge combines Query and PurgeStandby under fixed
 * thresholds and reports through a callback.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;

namespace VelneLix
{
    static class Hw
    {
        public static int Threads { get { return Environment.ProcessorCount; } }
        /// <summary>
        /// Returns 0 when the value is missing or not numeric, which Summary then labels as Windows
        /// 10.
        /// </summary>
        public static int Build
        {
            get { object v; Microsoft.Win32.RegistryValueKind k; int b;
                  return Reg.TryGet(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", out v, out k) && int.TryParse(Convert.ToString(v), out b) ? b : 0; }
        }
        public static bool HasBattery
        {
            get
            {
                BatteryChargeStatus s;
                // Mono's Windows Forms has no PowerStatus on X11 (NotImplementedException): no battery then.
                try { s = SystemInformation.PowerStatus.BatteryChargeStatus; } catch (NotImplementedException) { return false; }
                // Counts as a battery only when the NoSystemBattery flag is clear and the status
                // is not Unknown.
                return (s & BatteryChargeStatus.NoSystemBattery) == 0 && s != BatteryChargeStatus.Unknown;
            }
        }

        /// <summary>
        /// Yields 0 when GlobalMemoryStatusEx fails.
        /// </summary>
        public static double RamGB { get { return Mem.TotalBytes() / (1024.0 * 1024 * 1024); } }

        // Escapa um valor para uso dentro de aspas simples numa consulta WQL.
        static string Wql(string s) { return s.Replace("\\", "\\\\").Replace("'", "\\'"); }

        /// <summary>
        /// null means not yet queried. A "?" result is cached too, so WMI is not asked again.
        /// </summary>
        static string disk;
        public static string SystemDisk
        {
            get
            {
                if (disk != null) return disk;
                // Set before querying, so an exception anywhere below leaves "?" cached.
                disk = "?";
                try
                {
                    // Keeps only the letter, so "C:" becomes "C".
                    string drive = Environment.GetEnvironmentVariable("SystemDrive").Substring(0, 1);
                    const string scope = @"root\Microsoft\Windows\Storage";
                    string num = null;
                    using (var q = new ManagementObjectSearcher(scope, "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + Wql(drive) + "'"))
                        foreach (ManagementObject o in q.Get()) num = Convert.ToString(o["DiskNumber"]);
                    // The partition's DiskNumber is matched as text against the physical disk's
                    // DeviceId.
                    if (num != null)
                        using (var q = new ManagementObjectSearcher(scope, "SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId='" + Wql(num) + "'"))
                            foreach (ManagementObject o in q.Get())
                            {
                                int mt = Convert.ToInt32(o["MediaType"]); // 3=HD 4=SSD
                                disk = mt == 4 ? "SSD" : mt == 3 ? "HD" : "?";
                            }
                }
                catch { }
                return disk;
            }
        }

        /// <summary>
        /// Starts null, meaning not yet queried. An error leaves false cached.
        /// </summary>
        static bool? bitlocker;
        public static bool BitLockerOn
        {
            get
            {
                if (bitlocker != null) return bitlocker.Value;
                bitlocker = false;
                try
                {
                    // Unlike SystemDisk, the full SystemDrive value is used here, colon included.
                    string drive = Environment.GetEnvironmentVariable("SystemDrive");
                    using (var q = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                        "SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter='" + Wql(drive) + "'"))
                        foreach (ManagementObject o in q.Get())
                            if (Convert.ToInt32(o["ProtectionStatus"]) == 1) bitlocker = true; // 1 = proteção ligada
                }
                catch { }
                return bitlocker.Value;
            }
        }

        // Uma linha com o que o app detectou.
        public static string Summary()
        {
            string d = SystemDisk;
            // RAM is rounded to whole GB, so 15.9 shows as 16. Builds of 22000 or higher are
            // labeled Windows 11.
            return string.Format("Seu PC: {0} threads · {1:0} GB de RAM · Windows em {2} · {3} (build {4})",
                Threads, RamGB,
                d == "?" ? "disco não identificado" : d,
                Build >= 22000 ? "Windows 11" : "Windows 10", Build);
        }
    }

    static class Mem
    {
        /// <summary>
        /// The same information class is used for both the counter query and the purge command.
        /// </summary>
        const int MemoryListInfo = 80;
        /// <summary>
        /// Only a successful enable is cached. A failure is retried on the next call.
        /// </summary>
        static bool privilege;

        [StructLayout(LayoutKind.Sequential)]
        struct MemoryStatusEx
        {
            /// <summary>
            /// Length must be set to the struct size before the call, as TotalBytes does.
            /// </summary>
            public uint Length, MemoryLoad;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx m);

        // Inexistente na API Win32 publica, que omite o SYSTEM_MEMORY_LIST_INFORMATION.
        [DllImport("ntdll.dll")]
        static extern int NtQuerySystemInformation(int cls, IntPtr info, int len, out int retLen);
        [DllImport("ntdll.dll")]
        static extern int NtSetSystemInformation(int cls, ref int info, int len);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        /// <summary>
        /// Pack = 4 places the 8-byte Luid right after Count, as in a single-entry
        /// TOKEN_PRIVILEGES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TokenPrivileges { public uint Count; public long Luid; public uint Attributes; }
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, int len, IntPtr prev, IntPtr ret);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        public static ulong TotalBytes()
        {
            var m = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            return GlobalMemoryStatusEx(ref m) ? m.TotalPhys : 0;
        }

        // Sem o SeProfileSingleProcessPrivilege a NT rejeita a consulta e a purga. Mesmo como
        // administrador ele vem desabilitado por padrao no token.
        static bool EnablePrivilege()
        {
            if (privilege) return true;
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x20 | 8, out token)) return false;
            try
            {
                long luid;
                if (!LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out luid)) return false;
                TokenPrivileges tp = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 2 /* SE_PRIVILEGE_ENABLED */ };
                AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                // AdjustTokenPrivileges' return value is not used. Success is judged by the last
                // Win32 error being 0.
                privilege = Marshal.GetLastWin32Error() == 0;
                return privilege;
            }
            finally { CloseHandle(token); }
        }

        // Memoria livre e em espera (standby), em MB. Em espera sao paginas que ainda guardam
        // dados e podem ser reaproveitadas.
        public static bool Query(out long freeMB, out long standbyMB)
        {
            freeMB = standbyMB = 0;
            if (!EnablePrivilege()) return false;
            // 22 pointer-sized counters, which is 176 bytes in a 64-bit process.
            int counters = 22;
            int need = counters * IntPtr.Size;
            IntPtr buf = Marshal.AllocHGlobal(need);
            try
            {
                // A nonzero status returns false, and the finally still frees the buffer.
                if (NtQuerySystemInformation(MemoryListInfo, buf, need, out int got) != 0) return false;
                Func<int, long> at = i => Marshal.ReadIntPtr(buf, i * IntPtr.Size).ToInt64();
                const long page = 4096;
                // Counters 0 and 1 count as free pages, assuming 4 KB pages. For example, 262144
                // pages become 1024 MB.
                freeMB = (at(0) + at(1)) * page / (1024 * 1024);
                long pages = 0;
                // Counters 5 through 12, eight in all, are summed as standby pages.
                for (int i = 5; i < 13; i++) pages += at(i);
                standbyMB = pages * page / (1024 * 1024);
                return true;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        // Limpa a memoria em espera.
        public static bool PurgeStandby()
        {
            if (!EnablePrivilege()) return false;
            int code = 4; // MemoryPurgeStandbyList
            return NtSetSystemInformation(MemoryListInfo, ref code, 4) == 0;
        }

        // Purga só com ao menos 1 GB em espera e menos de 1 GB livre, e loga quanto estava em espera.
        public static void AutoPurge(Action<string> log)
        {
            long free, standby;
            if (!Query(out free, out standby)) return;
            // For example, 2048 MB standby and 512 MB free triggers a purge that logs 2.0 GB,
            // while 1024 MB free skips it. The log line appears only after a successful purge and
            // reports the standby size measured before it.
            if (standby >= 1024 && free < 1024 && PurgeStandby())
                log(string.Format("Memória em espera limpa: {0:0.0} GB voltaram a ficar livres.", standby / 1024.0));
        }
    }
}
