using System.Diagnostics;
using VelneLix.Core.Settings;

namespace VelneLix.Core.Boost;

/// <summary>
/// Watches running games and boosts while one is up.
///
/// Deliberately a polling watcher (every 3s) rather than a WMI event subscription: process-start events
/// miss games that were already running when the app started, miss the game restarting after a crash or
/// update, and need elevation in some configurations. A 3-second scan is invisible next to a full game
/// and none of those failure modes exist. One game at a time — the detected game stays boosted until it
/// closes, so alt-tabbing to another watched game doesn't thrash the boost off and on.
/// </summary>
public sealed class AutoBoost : IDisposable
{
    /// <summary>A watched game appeared and the engine turned on.</summary>
    public event EventHandler<string>? GameDetected;   // exe name
    /// <summary>The watched game closed and the engine reverted (when AutoRevert is on).</summary>
    public event EventHandler<string>? GameClosed;      // exe name

    private readonly GameBoost _boost;
    private readonly SettingsStore _settings;
    private readonly Func<bool> _allowed;

    private Timer? _timer;
    /// <summary>
    /// 0 = idle, 1 = a tick is running. It is only swapped via Interlocked.
    /// </summary>
    private int _busy;              // guards re-entry without ever blocking the timer thread
    /// <summary>
    /// 0 means no game is detected.
    /// </summary>
    private int _gamePid;           // the watched game we detected (and may still boost for)

    public AutoBoost(GameBoost boost, SettingsStore settings, Func<bool> allowed)
    {
        _boost = boost;
        _settings = settings;
        _allowed = allowed;
    }

    public bool Running => _timer is not null;

    public void Start()
    {
        // Calling Start again is a no-op.
        if (_timer is not null) return;
        // First scan after 2 s, then every 3 s.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3));
        Log.Info("auto-boost watcher started");
    }

    public void Stop()
    {
        // Waits for a scan that is under way, so it cannot boost after the state below is cleared.
        using (var scanned = new ManualResetEvent(false))
            if (_timer?.Dispose(scanned) == true) scanned.WaitOne();
        _timer = null;
        // Give the boost back if we're holding it on behalf of a game we were watching.
        if (_gamePid != 0 && _boost.Active) _boost.Deactivate();
        _gamePid = 0;
        Log.Info("auto-boost watcher stopped");
    }

    private void Tick()
    {
        // If the previous tick is still running, this one is skipped, not queued.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // Don't start on someone else's desktop: auto-boost is a promise for people who are there.
            // Reverting an already-running boost is still allowed, so we don't strand them boosted.
            if (_gamePid != 0)
            {
                if (IsAlive(_gamePid)) return; // hold the boost until the game exits
                // Read before Deactivate clears GameExe.
                var exe = _boost.GameExe ?? "game";
                _gamePid = 0;
                // With AutoRevert off, the boost stays on, but GameClosed is still raised.
                if (_settings.Current.Boost.AutoRevert && _boost.Active) _boost.Deactivate();
                GameClosed?.Invoke(this, exe);
                return;
            }

            // These gates apply only to detection. The revert path above runs regardless.
            if (!_allowed() || !_settings.Current.Boost.AutoBoost) return;

            // ProcessName has no extension, so the configured names lose their last four
            // characters to match it.
            var watched = _settings.Current.Boost.Games
                .Select(g => g[..^4])                      // "valorant.exe" -> "valorant"
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var p in Process.GetProcesses())
            {
                // Only the first match is boosted. The loop continues so that every Process gets
                // disposed.
                if (_gamePid == 0 && watched.Contains(p.ProcessName))
                {
                    _gamePid = p.Id;
                    _boost.Activate(p);
                    GameDetected?.Invoke(this, p.ProcessName + ".exe");
                }
                p.Dispose();
            }
        }
        catch (Exception e) { Log.Warn(e, "auto-boost tick failed"); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private static bool IsAlive(int pid)
    {
        // Any failure to open the pid counts as exited.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }   // process gone
    }

    public void Dispose() => Stop();
}
