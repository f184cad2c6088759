using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VelneLix
{
    // Opções do modo ao vivo e da inicialização com o Windows, guardadas em HKCU.
    static class Settings
    {
        const string K = @"HKCU\Software\VelneLix";
        const string Run = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";

        static bool Get(string name)
        {
            object v; RegistryValueKind k;
            return Reg.TryGet(K, name, out v, out k) && Convert.ToInt32(v) != 0;
        }

        static void Set(string name, bool on)
        {
            using (var k = Reg.Open(K, true)) k.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
        }

        public static bool LiveTimer { get { return Get("LiveTimer"); } set { Set("LiveTimer", value); } }
        public static bool LiveGame { get { return Get("LiveGame"); } set { Set("LiveGame", value); } }
        public static bool LiveMem { get { return Get("LiveMem"); } set { Set("LiveMem", value); } }
        public static bool AnyLive { get { return LiveTimer || LiveGame || LiveMem; } }

        // Entrada "Run" do Windows: abre o programa direto na bandeja (--tray).
        public static bool AutoStart
        {
            get { object v; RegistryValueKind k; return Reg.TryGet(Run, "VelneLix", out v, out k); }
            set
            {
                using (var k = Reg.Open(Run, true))
                    if (value) k.SetValue("VelneLix", "\"" + Application.ExecutablePath + "\" --tray", RegistryValueKind.String);
                    else k.DeleteValue("VelneLix", false);
            }
        }
    }

    // Modo Jogo automático e limpeza de memória, numa linha de execução em segundo plano.
    static class Live
    {
        public static Action<string> Log = delegate { };
        public static volatile bool GameOn, MemOn;
        /// <summary>
        /// Process name of the full-screen game being played, or null.
        /// </summary>
        public static volatile string CurrentGame;

        // Navegadores e apps de fundo. Discord e OBS ficam de fora: precisam rodar junto com o jogo.
        static readonly string[] Background = { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi",
                                                "OneDrive", "Spotify", "Teams", "ms-teams", "EpicGamesLauncher", "Dropbox" };

        static readonly object Sync = new object();
        static readonly ManualResetEvent Wake = new ManualResetEvent(false);
        static Thread worker;
        static volatile bool stop;
        static Process game;
        static readonly List<Process> lowered = new List<Process>();

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hwnd, out Rect r);
        [StructLayout(LayoutKind.Sequential)]
        struct Rect { public int Left, Top, Right, Bottom; }

        // Starts the background work when an option is on and stops it when both are off.
        public static void Update()
        {
            lock (Sync)
            {
                if (GameOn || MemOn)
                {
                    if (worker != null) return;
                    stop = false;
                    worker = new Thread(Loop) { IsBackground = true, Name = "VelneLix.Live" };
                    worker.Start();
                }
                else Stop();
            }
        }

        public static void Shutdown()
        {
            lock (Sync) { GameOn = MemOn = false; Stop(); }
        }

        static void Stop()
        {
            if (worker == null) return;
            stop = true; Wake.Set();
            worker.Join();
            worker = null; Wake.Reset();
            // Priorities changed by the worker go back once it has ended.
            PutBack();
        }

        static void Loop()
        {
            // Every 2 s for the game; the memory is checked every 5th turn (10 s).
            for (int n = 0; !stop; n++)
            {
                try
                {
                    if (GameOn) GameTick();
                    else if (game != null) PutBack();
                    if (MemOn && n % 5 == 0) Mem.AutoPurge(Log);
                }
                catch { }
                Wake.WaitOne(2000);
            }
        }

        static void GameTick()
        {
            if (game == null)
            {
                game = FullScreenProcess();
                if (game == null) return;
                CurrentGame = game.ProcessName;
                Lower();
                Log("Modo Jogo: " + CurrentGame + " em tela cheia; " + lowered.Count + " navegadores e apps de fundo com prioridade baixa.");
            }
            else if (game.HasExited)
            {
                string name = CurrentGame;
                PutBack();
                Log("Modo Jogo: " + name + " fechado; prioridades de volta ao normal.");
            }
            else Lower();   // abertos durante o jogo também
        }

        // O processo da janela em primeiro plano quando ela cobre o monitor inteiro.
        static Process FullScreenProcess()
        {
            IntPtr h = GetForegroundWindow();
            uint pid; Rect r;
            if (h == IntPtr.Zero || GetWindowThreadProcessId(h, out pid) == 0 || !GetWindowRect(h, out r)) return null;
            var s = Screen.FromHandle(h).Bounds;
            if (r.Left > s.Left || r.Top > s.Top || r.Right < s.Right || r.Bottom < s.Bottom) return null;
            try
            {
                var p = Process.GetProcessById((int)pid);
                // The desktop (explorer) also covers the screen, and so may this program.
                if (p.Id == Process.GetCurrentProcess().Id || p.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase)) return null;
                return p;
            }
            catch (ArgumentException) { return null; }
        }

        // Only processes at normal priority are lowered, so a priority set by the user is kept.
        static void Lower()
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (!Background.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase) || p.ProcessName == game.ProcessName
                        || lowered.Any(l => l.Id == p.Id) || p.PriorityClass != ProcessPriorityClass.Normal) continue;
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                    lowered.Add(p);
                }
                catch { }
            }
        }

        static void PutBack()
        {
            foreach (var p in lowered)
                try { if (!p.HasExited) p.PriorityClass = ProcessPriorityClass.Normal; } catch { }
            lowered.Clear();
            game = null; CurrentGame = null;
        }
    }
}
