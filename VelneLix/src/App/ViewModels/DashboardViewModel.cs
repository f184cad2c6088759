/*
 * Drives the dashboard page. A 1.5-second timer samples CPU and RAM use from the monitor service,
 * but only while the window is visible and the "dashboard" page is current. Hardware names are
 * read once on a background task at construction. Showing the page refreshes the greeting, takes
 * an immediate sample and recomputes the score, which is the share of recommended, supported
 * tweaks currently applied. The optimize command applies the engine's recommended set through the
 * main view model's busy runner and then recomputes the score.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using VelneLix.App.Dialogs;
using VelneLix.Core.Sys;
using VelneLix.Core.Tweaks;

namespace VelneLix.App.ViewModels;

/// <summary>
/// The front page: optimization score, one-click optimize, live CPU and RAM use,
/// and the detected hardware.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject, IPage
{
    /// <summary>
    /// The timer raises Tick through the dispatcher, so Sample can set the bound properties
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public MainViewModel Main { get; }

    [ObservableProperty] private int _score;
    [ObservableProperty] private string _scoreTitle = "Checking your PC…";
    [ObservableProperty] private string _scoreDetail = "";
    [ObservableProperty] private double _cpu;
    [ObservableProperty] private double _ram;
    [ObservableProperty] private string _ramDetail = "";
    [ObservableProperty] private string _cpuName = "Detecting…";
    [ObservableProperty] private string _gpuName = "Detecting…";
    [ObservableProperty] private string _osName = "";

    public DashboardViewModel(MainViewModel main)
    {
        Main = main;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _timer.Tick += (_, _) => Sample();
        _timer.Start();
        // Not awaited, so the constructor returns before the hardware names arrive and the
        // "Detecting…" defaults show until then.
        LoadHardwareAsync();
    }

    /// <summary>Live readings formatted as percentages.</summary>
    public string CpuText => $"{Cpu:0}%";
    public string RamText => $"{Ram:0}%";

    /// <summary>
    /// These generated change hooks re-raise the formatted text, so bindings to CpuText and RamText
    /// update with each sample.
    /// </summary>
    partial void OnCpuChanged(double value) => OnPropertyChanged(nameof(CpuText));
    partial void OnRamChanged(double value) => OnPropertyChanged(nameof(RamText));

    private void Sample()
    {
        // Skips sampling while the dashboard is hidden or another page is shown; OnShown takes a
        // sample as soon as the page appears.
        if (!Main.WindowVisible || Main.Page != "dashboard") return;
        var s = Main.Services.Monitor.Sample();
        Cpu = s.CpuPercent;
        Ram = s.RamPercent;
        RamDetail = $"{s.RamUsedGb:0.0} of {s.RamTotalGb:0.0} GB in use";
    }

    private async Task LoadHardwareAsync()
    {
        // Reading Hardware runs on the thread pool so it does not block the caller.
        var hw = await Task.Run(() => SystemMonitor.Hardware);
        CpuName = string.IsNullOrWhiteSpace(hw.Cpu) ? "Unknown CPU" : hw.Cpu;
        GpuName = string.IsNullOrWhiteSpace(hw.Gpu) ? "Unknown GPU" : hw.Gpu;
        // Removes the "Microsoft " prefix, so "Microsoft Windows 11 Pro" becomes "Windows 11 Pro".
        OsName = hw.Os.Replace("Microsoft ", "");
    }

    // ── Greeting ────────────────────────────────────────────────────────

    /// <summary>A friendly greeting that follows the time of day.</summary>
    public string Greeting
    {
        get
        {
            var hour = DateTime.Now.Hour;
            // Hours 0–4 give the late-night line, 5–11 morning, 12–17 afternoon and 18–23 evening.
            return hour switch
            {
                < 5 => "Late-night session?",
                < 12 => "Good morning",
                < 18 => "Good afternoon",
                _ => "Good evening",
            };
        }
    }

    public void OnShown()
    {
        OnPropertyChanged(nameof(Greeting));
        Sample();
        RefreshScoreAsync();
    }

    /// <summary>Recomputes the optimization score off the UI thread.</summary>
    public async Task RefreshScoreAsync()
    {
        var engine = Main.Services.Engine;
        var (applied, total) = await Task.Run(() =>
        {
            var recommended = engine.Tweaks.Where(t => t.Recommended)
                                           .Where(TweakEngine.SafeSupported)
                                           .ToList();
            return (recommended.Count(TweakEngine.SafeApplied), recommended.Count);
        });

        // If no recommended tweak is supported, the score is 100. Otherwise, for example, 7
        // applied of 12 gives 58.33, which rounds to 58 and is titled "Room to improve".
        Score = total == 0 ? 100 : (int)Math.Round(100.0 * applied / total);
        ScoreTitle = Score >= 100 ? "Fully optimized"
                  : Score >= 60  ? "Almost there"
                  :                "Room to improve";
        ScoreDetail = Score >= 100
            ? $"All {total} recommended tweaks are active. Game Boost handles the rest while you play."
            : $"{applied} of {total} recommended tweaks are active on this PC.";
    }

    [RelayCommand]
    private async Task OptimizeAsync()
    {
        // Returns without changing anything when the licence check fails or the user declines the
        // confirmation.
        if (!Main.RequireLicense()) return;
        var set = Main.Services.Engine.RecommendedSet().ToList();
        if (Main.Services.Settings.Current.Safety.ConfirmBeforeApplying)
        {
            if (!Dialog.Confirm("Optimize this PC?",
                $"VelneLix will apply up to {set.Count} recommended tweaks. A restore point and a backup of every original value come first, so you can undo everything with one click.",
                "Optimize"))
                return;
        }

        var result = await Main.RunBusyAsync("Optimizing your PC…",
            p => Main.Services.Engine.ApplyAsync(set, p));
        Main.ReportBatch(result);
        // Recomputes the score after the batch so the page shows the new applied count.
        await RefreshScoreAsync();
    }
}
