using VelneLix.Core.Backup;
using VelneLix.Core.Boost;
using VelneLix.Core.Licensing;
using VelneLix.Core.Net;
using VelneLix.Core.Settings;
using VelneLix.Core.Sys;
using VelneLix.Core.Tweaks;

namespace VelneLix.App.Services;

/// <summary>The shared services every page binds to, handed to
/// <see cref="ViewModels.MainViewModel"/> — pages never construct services themselves, so the
/// settings/backup/license instances are shared app-wide.</summary>
public sealed class AppServices : IDisposable
{
    public SettingsStore Settings { get; }
    public BackupStore Backup { get; }
    public ApiClient Api { get; }
    public LicenseService License { get; }
    public TweakEngine Engine { get; }
    public GameBoost Boost { get; }
    public AutoBoost AutoBoost { get; }
    public SystemMonitor Monitor { get; } = new();

    public AppServices()
    {
        // Build order matters: the license service needs the API client, and the engine needs the
        // backup and settings stores.
        Settings = new SettingsStore();
        Backup = new BackupStore();
        Api = new ApiClient();
        License = new LicenseService(Api);
        Engine = new TweakEngine(Backup, Settings);
        Boost = new GameBoost(Settings);

        // Auto-start arms only while the license is unlocked.
        AutoBoost = new AutoBoost(Boost, Settings, () => License.Status.Unlocked);
    }

    /// <summary>Starts the background loops. Deliberately deferred until the UI is live — license
    /// I/O must never block first paint.</summary>
    public void Start(bool background = true)
    {
        License.Start();
        // Passing background = false starts only licensing, with no auto-boost and no run-at-logon
        // sync.
        if (!background) return;

        AutoBoost.Start();

        // Mirror the "Start with Windows" setting onto the real run-at-logon entry.
        if (Settings.Current.General.StartWithWindows)
            _ = Task.Run(() => StartupTask.SetEnabled(true));
    }

    public void Dispose()
    {
        // Auto-boost stops first so it cannot re-arm a boost after deactivation. The license
        // service goes before the API client it was built on.
        AutoBoost.Dispose();
        if (Boost.Active) Boost.Deactivate();
        License.Dispose();
        Api.Dispose();
    }
}
