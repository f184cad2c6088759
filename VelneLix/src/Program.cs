/*
 * Entry point that dispatches on the first argument. The diagnostic switches return SelfTest's
 * exit code without any UI. --tray starts a tray-only process when Settings.AnyLive and
 * License.Active are both true. Every other start relaunches elevated when needed, takes a
 * single-instance mutex and runs MainForm, optionally in screenshot mode. Sys wraps child-process
 * runs with captured output, the admin check, the winget lookup and URL opening. Native holds the
 * P/Invoke calls that push mouse, keyboard, theme and setting-change updates to Windows
 * immediately.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.IO;
using System.Text;
using System.Threading;

namespace VelneLix
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Only the first argument is lowercased. The later arguments are passed through as
            // given.
            string a = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (a == "--status") return SelfTest.Status(args.Length > 1 ? args[1] : "status.txt");
            if (a == "--selftest") return SelfTest.Run(args.Length > 1 ? args[1] : "selftest.txt");
            if (a == "--nettest") return SelfTest.NetTest(args.Length > 1 ? args[1] : "nettest.txt");
            // With fewer than two extra arguments, --verify-token falls through to the normal GUI
            // start.
            if (a == "--verify-token" && args.Length > 2) return SelfTest.VerifyToken(args[1], args[2]);

            // Loaded before the tray branch because that branch reads License.Active.
            License.LoadLocal();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --tray é o processo leve da inicialização do Windows, que fica só na bandeja.
            if (a == "--tray")
            {
                if (!Settings.AnyLive || !License.Active) return 0;
                bool newTray;
                // Its name differs from the main instance's mutex, so a tray process and a main
                // window can run side by side. The using keeps it held for the whole message loop.
                using (var mutexTray = new Mutex(true, @"Local\VelneLix.Tray", out newTray))
                {
                    if (!newTray) return 0; // já tem um rodando
                    Application.Run(new TrayOnly());
                }
                return 0;
            }

            // Screenshot mode skips both elevation and the single-instance mutex.
            bool shot = a == "--screenshot";

            // Sem administrador, reabre o app elevado (runas) com os mesmos argumentos.
            if (!shot && !Sys.IsAdmin())
            {
                try
                {
                    // Win32Exception is what Process.Start throws when the UAC prompt is declined.
                    // Either way this unelevated process exits with 0.
                    var psi = new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args)) { Verb = "runas", UseShellExecute = true };
                    Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    MessageBox.Show("O VelneLix precisa de permissão de administrador para alterar as configurações do Windows.", "VelneLix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }

            // Starts true so screenshot mode, which creates no mutex, passes the check below.
            bool created = true;
            // O GC.KeepAlive guarda a mutex viva, pois soltá-la liberaria a instância única do app.
            Mutex mutex = shot ? null : new Mutex(true, @"Local\VelneLix.Main", out created);
            // Another instance already holds the mutex, so this one exits silently.
            if (!created) return 0;

            var form = new MainForm();
            if (shot)
            {
                // Defaults are "shot.png" and the "tweaks" page when those arguments are absent.
                form.ScreenshotPath = args.Length > 1 ? args[1] : "shot.png";
                form.ScreenshotPage = args.Length > 2 ? args[2] : "tweaks";
            }
            Application.Run(form);
            GC.KeepAlive(mutex);
            return 0;
        }
    }

    static class Sys
    {
        public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelneLix");
        /// <summary>
        /// A full path under the system directory, so finding powercfg does not depend on PATH.
        /// </summary>
        public static readonly string PowerCfg = Path.Combine(Environment.SystemDirectory, "powercfg.exe");

        public static bool IsAdmin()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// A null encoding makes the overload below use the console's OEM code page.
        /// </summary>
        public static int Run(string file, string args, out string output) { return Run(file, args, out output, null); }

        // Decodifica a saída pela página de código OEM do console, para manter a acentuação.
        public static int Run(string file, string args, out string output, Encoding enc)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            try
            {
                // If that code page can't be created, the empty catch leaves the process defaults
                // in place.
                var e = enc ?? Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                psi.StandardOutputEncoding = e; psi.StandardErrorEncoding = e;
            }
            catch { }
            using (var p = Process.Start(psi))
            {
                string err = "";
                // Stderr is drained on a background thread while stdout is read here. Reading them
                // one after the other could block forever once the child fills the unread pipe.
                var t = new Thread(() => { err = p.StandardError.ReadToEnd(); }) { IsBackground = true }; t.Start();
                output = p.StandardOutput.ReadToEnd();
                t.Join(); p.WaitForExit();
                // Stderr is appended after all of stdout, not interleaved by time.
                if (!string.IsNullOrEmpty(err)) output += err;
                // Returns the child's exit code. A failing Process.Start is not caught here and
                // reaches the caller.
                return p.ExitCode;
            }
        }

        public static bool HasWinget()
        {
            // The per-user WindowsApps alias is checked first, then each PATH entry.
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe");
            if (File.Exists(local)) return true;
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string dir in path.Split(';'))
                try { if (dir.Length > 0 && File.Exists(Path.Combine(dir.Trim(), "winget.exe"))) return true; } catch { }
            return false;
        }

        public static void OpenUrl(string url)
        {
            // Any failure to open the URL is ignored silently.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    // API nativa, declarada num só lugar.
    static class Native
    {
        // Por padrão as barras de rolagem ficam claras no meio do tema escuro. "DarkMode_Explorer"
        // pinta setas, cursor e botões de escuro.
        public static void DarkScroll(Control c)
        {
            // SetWindowTheme needs a window handle, so the theme is applied on HandleCreated,
            // which also covers any later re-creation of the handle.
            c.HandleCreated += (s, e) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };
        }

        // Velocidade do cursor, na hora (SPI_SETMOUSE = 4 recebe esses três valores). Complementa o
        // valor persistido em HKCU, que o ponteiro só relê no log-off.
        [DllImport("user32.dll")]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, int[] pvParam, uint fWinIni);

        // Velocidade do PONTEIRO na hora (SPI_SETMOUSESPEED = 113) e a repetição do TECLADO na hora
        // (SPI_SETKEYBOARDDELAY = 23, que é índice 0..3, não milissegundos; SPI_SETKEYBOARDSPEED = 11).
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfoPtr(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        public static void SetMouse(int speed, int t1, int t2)
        {
            // The array order is t1, t2, speed, although the method takes speed first.
            try { SystemParametersInfo(4, 0, new[] { t1, t2, speed }, 3); } catch { }
        }

        public static void SetPointerSpeed(int speed)
        {
            // The speed travels as the pointer value itself, not as a pointer to a number, which
            // is why the IntPtr overload exists.
            try { SystemParametersInfoPtr(113, 0, new IntPtr(speed), 3); } catch { }
        }

        public static void SetKeyboard(int delay, int speed)
        {
            try
            {
                // Both values go in uiParam, and pvParam stays null.
                SystemParametersInfoPtr(23, (uint)delay, IntPtr.Zero, 3);
                SystemParametersInfoPtr(11, (uint)speed, IntPtr.Zero, 3);
            }
            catch { }
        }

        // Reaplica no SO o mouse e o teclado persistidos em HKCU.
        public static void SyncMouseFromRegistry()
        {
            // When a registry value is missing or not numeric these defaults apply: speed 1,
            // thresholds 6 and 10, sensitivity 10, keyboard delay 1 and keyboard speed 31.
            SetMouse(RegInt(@"HKCU\Control Panel\Mouse", "MouseSpeed", 1), RegInt(@"HKCU\Control Panel\Mouse", "MouseThreshold1", 6), RegInt(@"HKCU\Control Panel\Mouse", "MouseThreshold2", 10));
            SetPointerSpeed(RegInt(@"HKCU\Control Panel\Mouse", "MouseSensitivity", 10));
            SetKeyboard(RegInt(@"HKCU\Control Panel\Keyboard", "KeyboardDelay", 1), RegInt(@"HKCU\Control Panel\Keyboard", "KeyboardSpeed", 31));
        }

        static int RegInt(string path, string name, int def)
        {
            object v; Microsoft.Win32.RegistryValueKind k;
            int n;
            // Going through Convert.ToString accepts the value whether it is stored as a string or
            // as a number.
            return Reg.TryGet(path, name, out v, out k) && int.TryParse(Convert.ToString(v), out n) ? n : def;
        }

        // Avisa o Explorer/shell de uma mudança de configuração sem reiniciar nada.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

        // Atributos de janela do DWM (por exemplo, título claro/escuro).
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        public static void BroadcastSettings()
        {
            // One broadcast per area, with the area name passed as lParam.
            foreach (var area in new[] { "ImmersiveColorSet", "WindowMetrics", "Policy" })
            {
                UIntPtr r;
                // Sent to the broadcast handle with a 500 ms timeout, so an unresponsive window
                // can't stall this loop indefinitely.
                try { SendMessageTimeout((IntPtr)0xFFFF, 0x1A /*WM_SETTINGCHANGE*/, UIntPtr.Zero, area, 2, 500, out r); } catch { }
            }
        }
    }
}
