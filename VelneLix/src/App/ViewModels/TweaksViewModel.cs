/*
 * View model for the tweak catalog page. It wraps each engine tweak in a TweakItem card, filters
 * the cards by category through the default collection view, and drives apply and revert work
 * through the shared TweakEngine. RefreshAsync re-reads live state off the UI thread whenever the
 * page is shown and after batch actions, while a single toggle re-reads only its own card. Turning
 * a tweak on, or applying the recommended set, is gated by the license check; turning off and
 * undo-all are not. After each change the dashboard score is refreshed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelneLix.App.Dialogs;
using VelneLix.Core.Tweaks;

namespace VelneLix.App.ViewModels;

/// <summary>The tweak catalog — one card per tweak, plus the category filter.</summary>
public sealed partial class TweaksViewModel : ObservableObject, IPage
{
    public MainViewModel Main { get; }

    public ObservableCollection<TweakItem> Items { get; }
    public ICollectionView View { get; }

    /// <summary>"all" or a category key.</summary>
    [ObservableProperty] private string _category = "all";

    [ObservableProperty] private string _summary = "";

    public TweaksViewModel(MainViewModel main)
    {
        Main = main;
        Items = new ObservableCollection<TweakItem>(main.Services.Engine.Tweaks.Select(t => new TweakItem(t, this)));
        View = CollectionViewSource.GetDefaultView(Items);
        // The filter reads Category each time it is evaluated, so OnCategoryChanged must call
        // Refresh for a new category to take effect.
        View.Filter = o => o is TweakItem item &&
            (Category == "all" || item.CategoryKey == Category);
    }

    partial void OnCategoryChanged(string value) => View.Refresh();

    /// <summary>
    /// Fire-and-forget, so showing the page never waits on the state reads.
    /// </summary>
    public void OnShown() => _ = RefreshAsync();

    /// <summary>Re-reads every tweak's live state off the UI thread.</summary>
    public async Task RefreshAsync()
    {
        // The collection is snapshotted on the calling thread, so the worker enumerates a plain
        // list rather than the observable collection.
        var items = Items.ToList();
        // The state reads for all cards run as one background task. SetState is called only after
        // the await, back on the caller's context.
        var states = await Task.Run(() => items.Select(i =>
            (Tweak: i, Applied: TweakEngine.SafeApplied(i.Tweak), Supported: TweakEngine.SafeSupported(i.Tweak))).ToList());
        foreach (var (tweak, applied, supported) in states) tweak.SetState(applied, supported);

        // Applied cards are counted against supported cards. For example, 12 cards with 10
        // supported and 4 applied yield "4 of 10 available tweaks are active."
        var on = states.Count(s => s.Applied);
        Summary = $"{on} of {states.Count(s => s.Supported)} available tweaks are active. " +
                  "Every change is backed up and reversible.";
    }

    /// <summary>Toggling a tweak on requires the license; toggling off works regardless.</summary>
    internal async Task ToggleAsync(TweakItem item, bool on)
    {
        var engine = Main.Services.Engine;
        // RequireLicense is consulted only when turning on. The toggle has already flipped the
        // card, so a refusal sets it back to off.
        if (on && !Main.RequireLicense())
        {
            item.SetState(false, item.IsSupported);   // revert the toggle visually
            return;
        }

        // Only Advanced-risk tweaks ask for confirmation, and only while the ConfirmBeforeApplying
        // safety setting is on.
        if (on && item.Tweak.Risk == TweakRisk.Advanced
               && Main.Services.Settings.Current.Safety.ConfirmBeforeApplying)
        {
            if (!Dialog.Confirm($"Turn on “{item.Name}”?",
                    $"{item.Description}\n\nThis is an advanced tweak. It is backed up and you can turn it off again anytime.",
                    "Turn on"))
            {
                item.SetState(false, item.IsSupported);
                return;
            }
        }

        // The card is marked busy and its Status is cleared, so an old message does not linger
        // during the new run.
        item.IsWorking = true;
        item.Status = null;
        Exception? failure = null;
        try
        {
            if (on)
            {
                // Only progress messages beginning with "Creating" reach the card; all other
                // progress text is ignored here.
                var progress = new Progress<string>(s => { if (s.StartsWith("Creating", StringComparison.Ordinal)) item.Status = s; });
                var result = await engine.ApplyAsync(new[] { item.Tweak }, progress);
                // A single tweak was passed in, so the first result is taken as that tweak's
                // result.
                var r = result.Results[0];
                (item.Status, item.StatusIsError) = r.Outcome switch
                {
                    TweakOutcome.Applied when item.NeedsReboot => ("Applied. Restart your PC to finish.", false),
                    TweakOutcome.Applied or TweakOutcome.AlreadyApplied => (null, false),
                    _ => (r.Message ?? "Could not apply this tweak.", true),
                };
            }
            else
            {
                // Only a Reverted outcome counts as success. Any other outcome shows the engine's
                // message as an error.
                var r = await engine.RevertAsync(item.Tweak);
                (item.Status, item.StatusIsError) = r.Outcome == TweakOutcome.Reverted
                    ? (item.NeedsReboot ? "Restored. Restart your PC to finish." : null, false)
                    : (r.Message, true);
            }
        }
        catch (Exception ex)
        {
            // The exception is held rather than rethrown here, so the state re-read and the
            // IsWorking reset below still run.
            failure = ex;
            // The caller discards the task, so the card is where the failure shows.
            (item.Status, item.StatusIsError) = (ex.Message, true);
        }

        // The real state is re-read whatever the outcome, so the switch reflects the system rather
        // than the user's click.
        var (applied, supported) = await Task.Run(() => (TweakEngine.SafeApplied(item.Tweak), TweakEngine.SafeSupported(item.Tweak)));
        item.SetState(applied, supported);
        item.IsWorking = false;
        // Not awaited; the score refresh runs on its own.
        Main.Dashboard.RefreshScoreAsync();
        // Rethrows with the original stack trace, only after the card has been restored.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    [RelayCommand]
    private async Task ApplyRecommendedAsync()
    {
        // The license check comes before the confirmation dialog, so an unlicensed user is never
        // asked to confirm.
        if (!Main.RequireLicense()) return;
        // The set is materialized once, so the count in the dialog and the tweaks passed to the
        // engine come from the same list.
        var set = Main.Services.Engine.RecommendedSet().ToList();
        if (Main.Services.Settings.Current.Safety.ConfirmBeforeApplying &&
            !Dialog.Confirm("Apply the recommended set?",
                $"VelneLix will turn on up to {set.Count} recommended tweaks. Each one is backed up first, so you can undo it here anytime."))
            return;

        // RunBusyAsync supplies the progress reporter p that the engine reports through.
        var result = await Main.RunBusyAsync("Applying recommended tweaks…", p => Main.Services.Engine.ApplyAsync(set, p));

        // Mark the per-card failures next to their cards (the toast covers the summary).
        foreach (var r in result.Results.Where(r => r.Outcome is TweakOutcome.Failed or TweakOutcome.NeedsAdmin))
        {
            // Results are matched back to cards by tweak reference; a result with no matching card
            // is skipped.
            var item = Items.FirstOrDefault(i => i.Tweak == r.Tweak);
            if (item is not null) { item.Status = r.Message; item.StatusIsError = true; }
        }

        Main.ReportBatch(result);
        await RefreshAsync();
        Main.Dashboard.RefreshScoreAsync();
    }

    [RelayCommand]
    private async Task UndoAllAsync()
    {
        // An empty backup list means there is nothing to revert, so the dialog and the busy
        // overlay are skipped.
        if (Main.Services.Backup.Entries.Count == 0)
        {
            Main.ShowToast("Nothing to undo. VelneLix hasn't changed anything on this PC.", error: false);
            return;
        }
        if (!Dialog.Confirm("Undo every change?",
                "VelneLix will put back the original value of everything it changed on this PC.",
                confirmText: "Undo everything", destructive: true)) return;

        // The progress argument is ignored. The returned count drives the toast: for example, 1
        // gives "Restored 1 change", and 3 gives "Restored 3 changes".
        var reverted = await Main.RunBusyAsync("Restoring your original settings…", _ => Main.Services.Engine.RevertAllAsync());
        Main.ShowToast($"Restored {reverted} change{(reverted == 1 ? "" : "s")}. Some may need a restart to fully take effect.", error: false);
        await RefreshAsync();
        Main.Dashboard.RefreshScoreAsync();
        // Finally, the settings page's change list is reloaded so it matches the state after the
        // undo.
        Main.SettingsPage.ReloadChanges();
    }
}
