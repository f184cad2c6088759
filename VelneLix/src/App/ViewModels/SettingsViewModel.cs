/*
 * Backs the Settings page: each bindable property reads the current AppSettings through the store,
 * writes back through SettingsStore.Update, and then raises its own change notification. The
 * start-with-Windows switch is the exception. It keeps a cached field that is seeded from
 * settings, re-read from StartupTask whenever the page is shown, and changed only when the system
 * call succeeds. The change list is rebuilt from the backup journal when the page is shown and
 * after a revert. Its title, count flag and restore-point text are notified together. Import and
 * reset replace the settings wholesale, then reapply the accent and refresh every binding at once.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelneLix.App.Dialogs;
using VelneLix.App.Services;
using VelneLix.Core;
using VelneLix.Core.Backup;
using VelneLix.Core.Settings;
using VelneLix.Core.Sys;
using VelneLix.Core.Tweaks;

namespace VelneLix.App.ViewModels;

/// <summary>One of VelneLix's change records, shown in Settings → Safety & backup.</summary>
public sealed record ChangeItem(string TweakId, string Name, string When);

/// <summary>
/// The stand-alone switches in Settings: start with Windows, close-to-tray, notifications,
/// the accent colour, the safety choices, and the update setting. Every change is saved
/// straight away through the <see cref="SettingsStore"/>.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IPage
{
    public MainViewModel Main { get; }

    /// <summary>
    /// Filled only by ReloadChanges, which clears and refills it rather than patching it, so its
    /// order always follows the journal's AppliedAt values.
    /// </summary>
    public ObservableCollection<ChangeItem> Changes { get; } = new();

    private SettingsStore S => Main.Services.Settings;

    /// <summary>
    /// Evaluated on every access instead of cached, so after Import or Reset the getters read
    /// whatever settings object the store now exposes.
    /// </summary>
    private AppSettings C => S.Current;

    /// <summary>
    /// The five colours VelneLix can use as its accent.
    /// </summary>
    public IReadOnlyList<AccentOption> Accents { get; } = new[]
    {
        new AccentOption("Cyan", "#00E5FF"),
        new AccentOption("Violet", "#9B7BFF"),
        new AccentOption("Mint", "#2BD99F"),
        new AccentOption("Pink", "#FF5CA8"),
        new AccentOption("Amber", "#FFB547"),
    };

    public SettingsViewModel(MainViewModel main)
    {
        Main = main;
        // Assigns the field directly, so the setter's StartupTask.SetEnabled call does not run
        // during construction; OnShown later replaces this with the live system state.
        _startWithWindows = C.General.StartWithWindows;
        // Ticks the stored accent in the list; a stored hex that matches none of the five leaves
        // all of them unticked.
        MarkAccent(C.General.Accent);
    }

    public void OnShown()
    {
        ReloadChanges();
        // Queries the startup state on a worker thread, then continues on the synchronisation
        // context captured here, so the field is written and the notification raised back on the
        // thread that called OnShown.
        _ = Task.Run(StartupTask.IsEnabled)
            .ContinueWith(t => { _startWithWindows = t.Result; OnPropertyChanged(nameof(StartWithWindows)); },
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Saves one change through the store, then raises PropertyChanged for the calling property,
    /// whose name CallerMemberName fills in; for example, the CloseToTray setter raises
    /// CloseToTray.
    /// </summary>
    private void Set(Action<AppSettings> change, [CallerMemberName] string? name = null)
    {
        S.Update(change);
        OnPropertyChanged(name);
    }

    // --- General -----------------------------------------------------

    private bool _startWithWindows;

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // The saved setting follows only a successful SetEnabled; on failure the field keeps
            // its old value and a toast explains why.
            if (StartupTask.SetEnabled(value)) { _startWithWindows = value; S.Update(s => s.General.StartWithWindows = value); }
            else Main.ShowToast("Windows didn't allow changing the startup setting. Try again as administrator.", true);
            // Raised in both branches, so after a refused change the bound switch reads the
            // unchanged field and flips back.
            OnPropertyChanged();
        }
    }

    public bool StartMinimized { get => C.General.StartMinimized; set => Set(s => s.General.StartMinimized = value); }

    public bool CloseToTray { get => C.General.CloseToTray; set => Set(s => s.General.CloseToTray = value); }

    public bool ShowNotifications { get => C.General.ShowNotifications; set => Set(s => s.General.ShowNotifications = value); }

    // --- Appearance --------------------------------------------------

    [RelayCommand]
    private void SetAccent(AccentOption? option)
    {
        // A null command parameter is ignored and nothing is saved.
        if (option is null) return;
        // Persists first, then applies the colour to the running app and updates the selection
        // marks, keeping the three in step.
        S.Update(s => s.General.Accent = option.Hex);
        App.ApplyAccent(option.Hex);
        MarkAccent(option.Hex);
    }

    private void MarkAccent(string hex)
    {
        // Compared case-insensitively, so a stored "#00e5ff" still selects Cyan.
        foreach (var a in Accents) a.IsSelected = string.Equals(a.Hex, hex, StringComparison.OrdinalIgnoreCase);
    }

    // --- Safety & backup --------------------------------------------

    public bool RestorePointBeforeChanges { get => C.Safety.RestorePointBeforeChanges; set => Set(s => s.Safety.RestorePointBeforeChanges = value); }

    public bool ConfirmBeforeApplying { get => C.Safety.ConfirmBeforeApplying; set => Set(s => s.Safety.ConfirmBeforeApplying = value); }

    public bool SkipRebootTweaks { get => C.Safety.SkipRebootTweaks; set => Set(s => s.Safety.SkipRebootTweaks = value); }

    /// <summary>
    /// A null LastRestorePoint means VelneLix has not recorded one yet.
    /// </summary>
    public string LastRestorePoint => C.LastRestorePoint is { } t
        ? "Last restore point: " + t.ToLocalTime().ToString("d MMM yyyy, HH:mm")
        : "No restore point created by VelneLix yet.";

    /// <summary>Rebuilds the change list from the backup journal.</summary>
    public void ReloadChanges()
    {
        Changes.Clear();
        // Newest entries come first, and a tweak the engine can no longer find is listed under its
        // raw id instead of a name.
        foreach (var e in Main.Services.Backup.Entries.OrderByDescending(e => e.AppliedAt))
        {
            var name = Main.Services.Engine.Find(e.TweakId)?.Name ?? e.TweakId;
            Changes.Add(new ChangeItem(e.TweakId, name, e.AppliedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm")));
        }
        // ChangesTitle, HasChanges and LastRestorePoint are computed rather than stored, so they
        // are notified by hand after each rebuild.
        OnPropertyChanged(nameof(ChangesTitle));
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(LastRestorePoint));
    }

    /// <summary>
    /// Pluralises by count: 0 gives the empty message, 1 gives "1 change made by VelneLix", and 3
    /// gives "3 changes made by VelneLix".
    /// </summary>
    public string ChangesTitle => Changes.Count == 0
        ? "VelneLix hasn't changed anything yet"
        : $"{Changes.Count} change{(Changes.Count == 1 ? "" : "s")} made by VelneLix";

    public bool HasChanges => Changes.Count > 0;

    [RelayCommand]
    private async Task RevertChangeAsync(ChangeItem? change)
    {
        if (change is null) return;
        var engine = Main.Services.Engine;
        var tweak = engine.Find(change.TweakId);
        // A known tweak is reverted through the engine and counts as restored only when the
        // outcome is Reverted; an id the engine no longer knows falls back to restoring the
        // journal entry directly, on a worker thread.
        bool ok = tweak is not null
            ? (await engine.RevertAsync(tweak)).Outcome == TweakOutcome.Reverted
            : await Task.Run(() => Main.Services.Backup.Restore(change.TweakId));

        Main.ShowToast(ok ? $"Restored “{change.Name}”." : $"Couldn't fully restore “{change.Name}”. See the log for details.",
            error: !ok);
        // Rebuilt whatever the outcome, so the list shows what the journal now holds.
        ReloadChanges();
        // Started without awaiting, so the command finishes without waiting for the dashboard
        // score.
        Main.Dashboard.RefreshScoreAsync();
    }

    // --- Updates ----------------------------------------------------

    public bool AutoCheckUpdates { get => C.Updates.AutoCheck; set => Set(s => s.Updates.AutoCheck = value); }

    public string VersionText => $"VelneLix {AppInfo.VersionString}";

    /// <summary>
    /// Passes TimeSpan.Zero and quiet: false to MainViewModel.CheckUpdateAsync and returns its
    /// task, so the generated async command stays busy until that check ends.
    /// </summary>
    [RelayCommand]
    private Task CheckUpdatesAsync() => Main.CheckUpdateAsync(TimeSpan.Zero, quiet: false);

    // --- Import / export / reset ------------------------------------

    [RelayCommand]
    private void ExportSettings()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "velnelix-settings.json", Filter = "VelneLix settings (*.json)|*.json" };
        // ShowDialog returns a nullable bool, so anything but true, cancel included, returns here
        // without writing a file.
        if (dlg.ShowDialog() != true) return;
        // Any exception from the write is logged and shown as a toast instead of leaving the
        // command.
        try { S.Export(dlg.FileName); Main.ShowToast("Settings exported."); }
        catch (Exception ex) { Log.Warn(ex, "export failed"); Main.ShowToast("Couldn't save the file there.", true); }
    }

    [RelayCommand]
    private void ImportSettings()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "VelneLix settings (*.json)|*.json", CheckFileExists = true };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The accent and refresh steps run only if Import returns; a throw skips them and
            // lands in the catch with the previous settings still bound.
            S.Import(dlg.FileName);
            App.ApplyAccent(C.General.Accent);
            MarkAccent(C.General.Accent);
            RaiseAll();
            Main.ShowToast("Settings imported.");
        }
        catch (Exception ex) { Log.Warn(ex, "import failed"); Main.ShowToast("That file isn't a valid VelneLix settings file.", true); }
    }

    [RelayCommand]
    private void ResetSettings()
    {
        // Nothing is reset unless the user confirms.
        if (!Dialog.Confirm("Reset all settings?", "Your preferences and game list go back to the defaults. Applied tweaks are not touched.",
                "Reset", "Cancel", true))
            return;

        // Followed by the same steps as ImportSettings: reapply and mark the default accent, then
        // refresh all bindings.
        S.Reset();
        App.ApplyAccent(C.General.Accent);
        MarkAccent(C.General.Accent);
        RaiseAll();
        Main.ShowToast("Settings reset to defaults.");
    }

    [RelayCommand] private static void OpenLogs() => Web.OpenFolder(Log.Folder);

    [RelayCommand] private static void OpenWebsite() => Web.Open(AppInfo.SiteUrl);

    [RelayCommand] private static void OpenPrivacy() => Web.Open(AppInfo.SiteUrl + "/privacy.html");

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, so all getters are
    /// read again from the current settings.
    /// </summary>
    private void RaiseAll() => OnPropertyChanged(string.Empty);
}
