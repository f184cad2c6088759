using System.Management;
using VelneLix.Core.Backup;
using VelneLix.Core.Settings;

namespace VelneLix.Core.Tweaks;

/// <summary>
/// Applies and reverts tweaks off the calling thread, backing up every original first and reporting
/// truthfully what happened to each one.
/// </summary>
public sealed class TweakEngine
{
    private readonly BackupStore _backup;
    private readonly SettingsStore _settings;

    public TweakEngine(BackupStore backup, SettingsStore settings)
    {
        _backup = backup;
        _settings = settings;
    }

    public IReadOnlyList<Tweak> Tweaks => TweakCatalog.All;

    public Tweak? Find(string id) => Tweaks.FirstOrDefault(t => t.Id == id);

    /// <summary>Recommended, supported and not yet applied; reboot tweaks are left out when the user skips them.</summary>
    public IEnumerable<Tweak> RecommendedSet() => Tweaks.Where(t => t.Recommended && SafeSupported(t) && !SafeApplied(t)
        && !(t.NeedsReboot && _settings.Current.Safety.SkipRebootTweaks));

    /// <summary>A restore point first (when the settings ask for one and something is to change), then each tweak in turn.</summary>
    public Task<BatchResult> ApplyAsync(IReadOnlyList<Tweak> tweaks, IProgress<string>? progress = null) => Task.Run(() =>
    {
        var restorePoint = false;
        if (_settings.Current.Safety.RestorePointBeforeChanges && tweaks.Any(t => !SafeApplied(t)))
        {
            progress?.Report("Creating a Windows restore point…");
            if (restorePoint = CreateRestorePoint()) _settings.Update(s => s.LastRestorePoint = DateTimeOffset.UtcNow);
        }
        var results = new List<TweakResult>();
        foreach (var t in tweaks)
        {
            progress?.Report($"Applying {t.Name}…");
            results.Add(Apply(t));
        }
        return new BatchResult(results, restorePoint);
    });

    private TweakResult Apply(Tweak t)
    {
        if (SafeApplied(t)) return new(t, TweakOutcome.AlreadyApplied);
        if (!SafeSupported(t)) return new(t, TweakOutcome.Unsupported, "This tweak doesn't apply to this PC.");
        if (t.NeedsAdmin && !Environment.IsPrivilegedProcess)
            return new(t, TweakOutcome.NeedsAdmin, "Run VelneLix as administrator to apply this tweak.");
        try
        {
            t.Apply(_backup);
            Log.Info("tweak {Id} applied", t.Id);
            return new(t, TweakOutcome.Applied);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "tweak {Id} failed", t.Id);
            return new(t, TweakOutcome.Failed, ex.Message);
        }
    }

    public Task<TweakResult> RevertAsync(Tweak tweak) => Task.Run(() =>
    {
        try
        {
            if (tweak.Revert(_backup)) return new TweakResult(tweak, TweakOutcome.Reverted);
        }
        catch (Exception ex) { Log.Warn(ex, "tweak {Id}: revert failed", tweak.Id); }
        return new TweakResult(tweak, TweakOutcome.Failed, "Couldn't fully restore this tweak. See the log for details.");
    });

    /// <summary>Reverts everything in the backup journal, tweaks the engine no longer knows included. Returns how many reverted.</summary>
    public Task<int> RevertAllAsync() => Task.Run(() => _backup.Entries.Count(e =>
    {
        try { return Find(e.TweakId) is { } t ? t.Revert(_backup) : _backup.Restore(e.TweakId); }
        catch (Exception ex) { Log.Warn(ex, "revert of {Id} failed", e.TweakId); return false; }
    }));

    public static bool SafeApplied(Tweak tweak)
    {
        try { return tweak.IsApplied(); }
        catch (Exception ex) { Log.Debug("tweak {Id}: state unreadable: {Message}", tweak.Id, ex.Message); return false; }
    }

    public static bool SafeSupported(Tweak tweak)
    {
        try { return tweak.IsSupported; }
        catch (Exception ex) { Log.Debug("tweak {Id}: support unknown: {Message}", tweak.Id, ex.Message); return false; }
    }

    /// <summary>Through System Restore's WMI class (type 12 = MODIFY_SETTINGS, 100 = BEGIN_SYSTEM_CHANGE).</summary>
    private static bool CreateRestorePoint()
    {
        try
        {
            using var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            var ok = Convert.ToUInt32(restore.InvokeMethod("CreateRestorePoint", ["VelneLix", 12, 100])) == 0;
            if (!ok) Log.Warn("restore point refused");
            return ok;
        }
        catch (Exception ex) { Log.Warn(ex, "restore point failed"); return false; }
    }
}
