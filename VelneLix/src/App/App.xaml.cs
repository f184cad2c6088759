/*
 * Boots the WPF app. OnStartup sets up logging and allows only one running instance, then hooks
 * global exception handlers. It builds the services, view model, main window and tray icon, and
 * starts background services. A second launch asks this instance to run ShowMain instead of
 * opening another window. Quit is the single teardown path, reached from session end or the
 * window's close handling. Its static Quitting flag lets MainWindow stop cancelling its close once
 * shutdown has begun.
 */
using System.Net.Http;
using System.Windows.Threading;
using VelneLix.Core;
using VelneLix.App.Dialogs;
using VelneLix.App.Services;
using VelneLix.App.ViewModels;

namespace VelneLix.App;

public partial class App : System.Windows.Application {
    SingleInstance? _single;
    TrayIcon? _tray;
    AppServices? _services;
    public static bool Quitting { get; private set; }

    protected override void OnStartup(System.Windows.StartupEventArgs e) {
        base.OnStartup(e);
        Log.Init(verbose: e.Args.Contains("--verbose"));

        // one window, always: a second launch just brings this one forward
        _single = SingleInstance.TryAcquire(() =>
            Dispatcher.BeginInvoke(new System.Action(ShowMain)));
        // Null means the single-instance slot could not be acquired, so this process exits before
        // creating any services or windows.
        if (_single == null) { Shutdown(); return; }

        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            Log.Error(ex.ExceptionObject as Exception ?? new Exception("unknown"), "fatal");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) => {
            Log.Warn(ex.Exception, "unobserved task exception"); ex.SetObserved();
        };

        Log.Info("VelneLix {Version} starting (args: {Args})", AppInfo.VersionString, string.Join(' ', e.Args));
        // if locking down the machine data folder fails, log it and carry on rather than dying
        try { Log.Info("machine data folder: {State}", Core.Sys.SecureDir.Lockdown(Paths.MachineData)); }
        catch (Exception ex) { Log.Warn(ex, "could not secure the machine data folder"); }

        _services = new AppServices();
        ApplyAccent(_services.Settings.Current.General.Accent);
        var vm = new MainViewModel(_services);
        var win = new MainWindow { DataContext = vm };
        MainWindow = win;                 // so ShowMain works

        _tray = new TrayIcon(this, vm);
        // This is assigned only after the tray exists, so view-model notifications can be routed
        // to the tray icon's Notify.
        vm.TrayNotify = (t, b) => _tray.Notify(t, b);

        // Either the command-line switch or the saved setting starts the app hidden. The window is
        // then not shown at all, only the tray.
        if (e.Args.Contains("--minimized") || _services.Settings.Current.General.StartMinimized)
            vm.WindowVisible = false;     // tray only
        else win.Show();

        _services.Start(background: true);
        vm.OnStarted();
    }

    public void ShowMain() {
        if (MainWindow is not { } w) return;
        if (!w.IsVisible) w.Show();
        if (w.WindowState == System.Windows.WindowState.Minimized) w.WindowState = System.Windows.WindowState.Normal;
        w.Activate();
        // Setting Topmost on and then off lifts the window above the others without leaving it
        // pinned on top.
        w.Topmost = true; w.Topmost = false;
        w.Focus();
    }

    public void Quit() {
        // Guards against reentry: session end and the close button can both reach Quit, and
        // Shutdown closes the window again.
        if (Quitting) return;
        Quitting = true;
        Log.Info("quitting");
        // Disposal of the services sits inside a try, so a cleanup failure still lets the tray,
        // the instance handle and the log be released.
        try { _services?.Dispose(); } catch (Exception ex) { Log.Warn(ex, "shutdown cleanup failed"); }
        _tray?.Dispose();
        _single?.Dispose();
        // The log is flushed before Shutdown so its final lines get written.
        Log.Flush();
        Shutdown();
    }

    protected override void OnSessionEnding(System.Windows.SessionEndingCancelEventArgs e) {
        Quit();
        base.OnSessionEnding(e);
    }

    void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e) {
        Log.Error(e.Exception, "unhandled UI exception");
        e.Handled = true;                 // don't white-screen; show a message
        // The dialog call is wrapped so that a failure while showing it is swallowed rather than
        // escaping the handler.
        try { Dialog.Info("Something went wrong",
                "VelneLix hit an unexpected error, but your PC is fine and every change is still backed up.\n\n" +
                "If it keeps happening, send us the log from Settings → Open log folder.",
                confirmText: "OK"); }
        catch { }
    }

    public static void ApplyAccent(string hex) {
        System.Windows.Media.Color c;
        // A null hex falls back to the default string. An unparsable one lands in the catch, which
        // builds the same colour, 0x00 0xE5 0xFF, directly.
        try { c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex ?? "#00E5FF"); }
        catch { c = System.Windows.Media.Color.FromRgb(0, 229, 255); }
        // Frozen brushes are immutable, so one instance can be shared by every element that uses
        // it.
        var accent = new System.Windows.Media.SolidColorBrush(c);      accent.Freeze();
        var soft   = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(31, c.R, c.G, c.B)); soft.Freeze();
        Current.Resources["Accent"]     = accent;
        Current.Resources["AccentSoft"] = soft;
    }
}
