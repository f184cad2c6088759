using System;
using System.Runtime.InteropServices;

namespace VelneLix
{
    static class Timer05
    {
        // Enquanto ligado, o processo pede ao Windows a resolução de timer de 0,5 ms
        // (ou a mais fina que o hardware permitir).
        public static bool On;

        [DllImport("ntdll.dll")]
        static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

        [DllImport("ntdll.dll")]
        static extern int NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);

        [DllImport("kernel32.dll")]
        static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottlingState info, int size);

        [StructLayout(LayoutKind.Sequential)]
        struct PowerThrottlingState { public uint Version; public uint ControlMask; public uint StateMask; }

        public static void Enable()
        {
            // Enable is idempotent. A second call does not stack another resolution request.
            if (On) return;
            // Tira o processo do escalonamento por eficiência (efficiency mode): sem isso ele
            // pode acordar delays/Sleep até ao quantum, mesmo com o timer em 0,5 ms.
            try
            {
                // ControlMask 0x4 selects execution-speed throttling, and StateMask 0 turns it off
                // for this process.
                var s = new PowerThrottlingState { Version = 1, ControlMask = 0x4, StateMask = 0 };
                SetProcessInformation(System.Diagnostics.Process.GetCurrentProcess().Handle, 4 /*ProcessPowerThrottling*/, ref s, Marshal.SizeOf(typeof(PowerThrottlingState)));
            }
            catch { }
            try
            {
                uint coarsest, finest, cur;
                // The values are in 100 ns units. The finest resolution is used as the lower bound
                // below.
                NtQueryTimerResolution(out coarsest, out finest, out cur);
                // Pede 0,5 ms (ou o mínimo do hardware); vale enquanto o processo mantiver o pedido.
                NtSetTimerResolution(Math.Max(finest, 5000), true, out cur);
                // On is set even if the NT call returns a failure status, because only exceptions
                // are caught.
                On = true;
            }
            catch { }
        }

        public static void Disable()
        {
            if (!On) return;
            try
            {
                uint coarsest, finest, cur;
                NtQueryTimerResolution(out coarsest, out finest, out cur);
                // Libera o pedido; o Windows volta ao padrão.
                NtSetTimerResolution(Math.Max(finest, 5000), false, out cur);
            }
            catch { }
            // On is cleared even if the release threw, so a later Enable can request again.
            On = false;
        }

        public static double CurrentMs()
        {
            // Converts 100 ns units to ms. For example, 5000 becomes 0.5 and 156250 becomes
            // 15.625.
            try { uint coarsest, finest, cur; NtQueryTimerResolution(out coarsest, out finest, out cur); return cur / 10000.0; }
            catch { return 0; }
        }
    }
}
