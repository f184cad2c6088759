/*
 * Shell view model: it owns the five page view models, routes navigation through the Page string,
 * and keeps a set of derived license and boost properties in step with their sources. Events from
 * the license, boost and auto-boost services can arrive on other threads, so they are marshalled
 * onto the captured UI dispatcher before any bound property changes. Two DispatcherTimers drive a
 * self-clearing toast and a 30-second clock that moves the trial countdown forward. Shared helpers
 * for toasts, tray notifications, the busy overlay, batch reports and update checks are called by
 * the pages. AccentOption is a small bindable colour choice.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelneLix.App.Dialogs;
using VelneLix.App.Services;
using VelneLix.Core;
using VelneLix.Core.Licensing;
using VelneLix.Core.Net;
using VelneLix.Core.Settings;
using VelneLix.Core.Tweaks;

namespace VelneLix.App.ViewModels;

/// <summary>
/// The shell: sidebar (Dashboard / Optimize / Boost / Account / Settings), the busy overlay,
/// the update banner and the shared presentation helpers. Owns the clock that keeps the trial
/// countdown honest.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// One-shot timer: its tick stops itself and clears the toast, and ShowToast restarts it so
    /// each new toast stays up for the full 5 seconds.
    /// </summary>
    readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Runs for the whole life of the view model, because the trial countdown has to move forward
    /// even when no license event arrives.
    /// </summary>
    readonly DispatcherTimer _clock;
    readonly Dispatcher _ui;

    public MainViewModel(AppServices services)
    {
        Services = services;
        // CurrentDispatcher belongs to the calling thread, so the view model must be built on the
        // UI thread for the BeginInvoke calls below to reach the UI.
        _ui = Dispatcher.CurrentDispatcher;
        // Writes the field rather than License, because the generated setter would run
        // OnLicenseChanged and call Account.Refresh before Account is created below.
        _license = services.License.Status;

        Dashboard = new DashboardViewModel(this);
        Optimize = new TweaksViewModel(this);
        BoostPage = new BoostViewModel(this);
        Account = new AccountViewModel(this);
        SettingsPage = new SettingsViewModel(this);
        // Set through the field while Page already holds "dashboard", so OnPageChanged does not
        // run here and the dashboard's OnShown call waits for OnStarted.
        _currentView = Dashboard;

        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast = null; };

        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clock.Tick += (_, _) => OnClock();
        _clock.Start();

        services.License.StatusChanged += (_, s) => _ui.BeginInvoke(() => License = s);
        services.Boost.StateChanged += (_, _) => _ui.BeginInvoke(() =>
        {
            // Re-reads Active from the service instead of relying on the event arguments.
            BoostActive = services.Boost.Active;
            RaiseBoost();
        });
        // Game events go through Notify, so they show as a toast or a tray balloon depending on
        // whether the window is visible.
        services.AutoBoost.GameDetected += (_, exe) => _ui.BeginInvoke(() => Notify(
            "Game Boost on", GameCatalog.DisplayName(exe) + " detected — your PC is in boost mode."));
        services.AutoBoost.GameClosed += (_, exe) => _ui.BeginInvoke(() => Notify(
            "Game Boost off", GameCatalog.DisplayName(exe) + " closed — everything is back to normal."));
    }

    public void OnStarted()
    {
        // Needed because the constructor set CurrentView without calling OnShown.
        Dashboard.OnShown();
        if (Services.Settings.Current.Updates.AutoCheck)
            _ = CheckUpdateAsync(TimeSpan.FromSeconds(8), true);
    }

    // ------------------------------------------------------------------ state

    public AppServices Services { get; }
    public DashboardViewModel Dashboard { get; }
    public TweaksViewModel Optimize { get; }
    public BoostViewModel BoostPage { get; }
    public AccountViewModel Account { get; }
    public SettingsViewModel SettingsPage { get; }

    /// <summary>Wired by the code-behind: raises a balloon notification from the tray.</summary>
    public Action<string, string>? TrayNotify { get; set; }

    string? _busyText;
    public string? BusyText { get => _busyText; set => SetProperty(ref _busyText, value); }

    [ObservableProperty] private string _page = "dashboard";
    [ObservableProperty] private object _currentView;

    [ObservableProperty] private string? _toast;
    [ObservableProperty] private bool _toastIsError;

    [ObservableProperty] private VersionInfo? _update;

    /// <summary>False while the window is closed to the tray.</summary>
    public bool WindowVisible { get; set; } = true;

    /// <summary>
    /// Single source of truth for the license. Every change fans out to the derived properties
    /// the binding cares about.
    /// </summary>
    [ObservableProperty]
    private LicenseStatus _license;

    /// <summary>
    /// These computed properties have no storage of their own, so they only refresh when
    /// OnLicenseChanged raises them.
    /// </summary>
    public bool IsUnlocked => License.Unlocked;
    public bool IsFull => License.Kind == LicenseKind.Full;
    public bool IsTrial => License.Kind == LicenseKind.Trial;
    /// <summary>
    /// The trial is offered only with no license at all and a trial that has never been used.
    /// </summary>
    public bool CanStartTrial => License.Kind == LicenseKind.None && !License.TrialUsed;
    public bool ShowBuy => !IsFull;
    public string LicenseTitle => License.Kind switch
    {
        LicenseKind.Full => "VelneLix Full",
        LicenseKind.Trial => "Free trial",
        _ => License.TrialUsed ? "Trial ended" : "Not activated"
    };
    /// <summary>
    /// The trial text depends on the current time, which is why OnClock raises this property again
    /// on every tick.
    /// </summary>
    public string LicenseDetail => License.Kind switch
    {
        LicenseKind.Full => "Lifetime license. Thank you!",
        LicenseKind.Trial => FormatLeft(License.TrialLeft) + " left",
        _ => License.TrialUsed
            ? "Get VelneLix for €2.99 to keep every feature."
            : "Try every feature free for 3 days."
    };
    public string LicenseCta => CanStartTrial ? "Start free trial" : "Get VelneLix · €2.99";
    /// <summary>
    /// Good, Warn and Bad are brush keys looked up in application resources through Res.
    /// </summary>
    public Brush LicenseDot => Res(License.Kind switch
    {
        LicenseKind.Full => "Good",
        LicenseKind.Trial => "Warn",
        _ => "Bad"
    });

    [ObservableProperty]
    private bool _boostActive;

    public string VersionText => "Version " + AppInfo.VersionString;
    public bool NotConfigured => !Services.License.Configured;

    // ------------------------------------------------------------------ navigation

    [RelayCommand]
    void Go(string page) => Page = page;

    partial void OnPageChanged(string value)
    {
        // Any unknown key falls back to Dashboard. For example Go("boost") selects BoostPage and
        // calls its OnShown if it is an IPage. Choosing the page that is already current changes
        // nothing, so OnShown does not run again.
        object view = value switch
        {
            "optimize" => Optimize,
            "boost" => BoostPage,
            "account" => Account,
            "settings" => SettingsPage,
            _ => Dashboard
        };
        CurrentView = view;
        (CurrentView as IPage)?.OnShown();
    }

    partial void OnLicenseChanged(LicenseStatus value)
    {
        // Must name every license-derived property above; a new one that is missing here would
        // never update in the UI.
        foreach (string p in new[] { nameof(IsUnlocked), nameof(IsFull), nameof(IsTrial), nameof(CanStartTrial),
            nameof(ShowBuy), nameof(LicenseTitle), nameof(LicenseDetail), nameof(LicenseCta), nameof(LicenseDot) })
            OnPropertyChanged(p);
        Account.Refresh();
    }

    void OnClock()
    {
        OnPropertyChanged(nameof(LicenseDetail));
        Account.Refresh();
        // When the local countdown reaches zero, ask the server for the truth.
        if (License.Kind == LicenseKind.Trial && License.TrialLeft is { } left && left <= TimeSpan.Zero)
            Services.License.RefreshAsync();
    }

    internal static string FormatLeft(TimeSpan? left)
    {
        // Examples: 2 d 5 h 30 min gives "2 days 5 h"; exactly 1 day gives "1 day 0 h"; 3 h 20 min
        // gives "3 h 20 min".
        if (left is null || left <= TimeSpan.Zero) return "No time";
        if (left.Value.TotalDays >= 1)
            return $"{(int)left.Value.TotalDays} day{((int)left.Value.TotalDays == 1 ? "" : "s")} {left.Value.Hours} h";
        if (left.Value.TotalHours >= 1) return $"{(int)left.Value.TotalHours} h {left.Value.Minutes} min";
        // A remainder under one minute, say 30 s, has Minutes 0, so Max shows "1 min" instead of
        // "0 min".
        return $"{Math.Max(1, left.Value.Minutes)} min";
    }

    /// <summary>Gates a premium feature; sends the user to the license page when locked.</summary>
    public bool RequireLicense()
    {
        if (IsUnlocked) return true;
        // On the locked path the user is moved to the account page, and the hint depends on
        // whether a trial is still available.
        Page = "account";
        ShowToast(CanStartTrial
            ? "Start your free 3-day trial to use this — no payment details needed."
            : "Your trial has ended. Get VelneLix for €2.99 to keep using it.");
        return false;
    }

    // ------------------------------------------------------------------ boost

    public string BoostTitle => !BoostActive ? "Ready"
        : Services.Boost.GameExe is { } exe ? "Boosting " + GameCatalog.DisplayName(exe)
        : "Boost is on";

    /// <summary>
    /// Reads settings each time it is read, so a change to AutoBoost only shows once RaiseBoost
    /// runs.
    /// </summary>
    public string BoostDetail => !BoostActive
        ? (Services.Settings.Current.Boost.AutoBoost
            ? "Auto-boost is on. It starts by itself when a game from your list launches."
            : "Auto-boost is off. Start a boost before you play.")
        : "Performance power plan, priority for your game and a 1 ms timer are active. Stopping restores everything.";

    public string BoostButtonText => BoostActive ? "Stop boost" : "Boost now";
    public Brush BoostDot => Res(BoostActive ? "Good" : "Faint");

    /// <summary>
    /// The boost texts and dot are computed, so they refresh only when this method raises them.
    /// </summary>
    public void RaiseBoost()
    {
        OnPropertyChanged(nameof(BoostTitle));
        OnPropertyChanged(nameof(BoostDetail));
        OnPropertyChanged(nameof(BoostButtonText));
        OnPropertyChanged(nameof(BoostDot));
    }

    [RelayCommand]
    async Task ToggleBoostAsync()
    {
        // Stopping is never gated by the license, so a boost can still be turned off after the
        // trial ends.
        if (Services.Boost.Active)
        {
            // Activate and Deactivate run on the thread pool, and the await then resumes on the UI
            // thread before ShowToast runs.
            await Task.Run(() => Services.Boost.Deactivate());
            ShowToast("Boost off. Everything is back to normal.");
            return;
        }
        if (!RequireLicense()) return;
        var (lowered, plan, _) = await Task.Run(() => Services.Boost.Activate(null));
        // For example lowered 1 with plan true gives "Boost on: 1 background app lowered,
        // performance plan active."
        ShowToast($"Boost on: {lowered} background app{(lowered == 1 ? "" : "s")} lowered{(plan ? ", performance plan active" : "")}.");
    }

    // ------------------------------------------------------------------ feedback + busy

    public void ShowToast(string text, bool error = false)
    {
        Toast = text;
        ToastIsError = error;
        // Stop followed by Start restarts the 5-second countdown even while an older toast is
        // still showing.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    [RelayCommand]
    void DismissToast()
    {
        _toastTimer.Stop();
        Toast = null;
    }

    /// <summary>In-app toast when the window is open, tray balloon when it is closed to tray.</summary>
    public void Notify(string title, string text)
    {
        // With the window hidden and notifications off, the message is dropped. TrayNotify may
        // also be unset.
        if (WindowVisible) ShowToast(text);
        else if (Services.Settings.Current.General.ShowNotifications) TrayNotify?.Invoke(title, text);
    }

    public async Task<T> RunBusyAsync<T>(string text, Func<IProgress<string>, Task<T>> work)
    {
        BusyText = text;
        try
        {
            // The Progress is created on the calling thread, so it posts each report back to that
            // thread before BusyText changes.
            return await work(new Progress<string>(s => BusyText = s));
        }
        finally
        {
            // Clears the overlay even when work throws, and the exception still reaches the
            // caller.
            BusyText = null;
        }
    }

    public void ReportBatch(BatchResult r)
    {
        var parts = new List<string>();
        if (r.Applied > 0) parts.Add($"{r.Applied} tweak{(r.Applied == 1 ? "" : "s")} applied");
        int already = r.Results.Count(x => x.Outcome == TweakOutcome.AlreadyApplied);
        if (already > 0) parts.Add($"{already} already active");
        if (r.Failed > 0) parts.Add($"{r.Failed} failed (details on the Optimize page)");
        // Example: 2 applied, 1 already applied and 0 failed gives "2 tweaks applied, 1 already
        // active." When all counts are zero, the "already optimized" text is used.
        string text = parts.Count > 0 ? string.Join(", ", parts) + "." : "Nothing to change. You're already optimized.";
        if (r.RestorePointCreated) text += " A Windows restore point was created first.";

        // A suggested reboot uses a modal dialog in place of the toast. The error styling is used
        // only when something failed.
        if (r.RebootSuggested)
            Dialog.Info("Restart to finish", text + "\n\nSome changes take effect after you restart your PC.", "Got it");
        else
            ShowToast(text, r.Failed > 0);
    }

    // ------------------------------------------------------------------ update check

    [RelayCommand]
    private void DownloadUpdate()
    {
        if (Update is not null) Web.Open(Update.DownloadUrl);
    }

    public async Task CheckUpdateAsync(TimeSpan delay, bool quiet)
    {
        if (delay > TimeSpan.Zero) await Task.Delay(delay);
        var info = await UpdateChecker.CheckAsync(Services.Api);
        // Every check overwrites Update, so a null result clears any earlier offer.
        Update = info;
        if (!quiet)
            ShowToast(info is null
                ? "You're on the latest version (" + AppInfo.VersionString + ")."
                : "VelneLix " + info.LatestVersion + " is available.");
    }

    // ------------------------------------------------------------------ resources

    static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
}

/// <summary>One selectable accent colour.</summary>
public sealed partial class AccentOption : ObservableObject
{
    public AccentOption(string name, string hex)
    {
        Name = name;
        Hex = hex;
        // ConvertFromString parses the hex text once, and a string it cannot parse throws here in
        // the constructor.
        Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    public string Name { get; }
    public string Hex { get; }
    public Brush Brush { get; }

    [ObservableProperty] private bool _isSelected;
}
