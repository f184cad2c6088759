using System.Diagnostics;
using VelneLix.Core.Settings;
using VelneLix.Core.Sys;
using static VelneLix.Core.Sys.Native;

namespace VelneLix.Core.Boost;

/// <summary>
/// The engine.
///
/// Activate() records every change it makes; Deactivate() undoes exactly those and nothing else, using
/// the recorded originals rather than guessed defaults.
/// </summary>
public sealed class GameBoost
{
    /// <summary>Raised after Activate/Deactivate finishes, on the calling thread.</summary>
    public event EventHandler? StateChanged;

    public bool Active { get; private set; }
    /// <summary>The game exe that turned the boost on (null when boosted manually).</summary>
    public string? GameExe { get; private set; }
    /// <summary>When the current boost turned on (null while off).</summary>
    public DateTimeOffset? Since { get; private set; }

    private readonly SettingsStore _settings;
    /// <summary>
    /// One lock serialises Activate and Deactivate across the timer thread and other callers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>pid → start time and original priority for every process we put on below-normal.</summary>
    private readonly Dictionary<int, (DateTime Started, ProcessPriorityClass Priority)> _lowered = new();
    /// <summary>
    /// The start time is kept with the pid so that Restore can detect pid reuse.
    /// </summary>
    private (int Pid, DateTime Started, ProcessPriorityClass Orig)? _game;
    private string? _previousPlan;
    private bool _timerHeld;

    public GameBoost(SettingsStore settings) => _settings = settings;

    /// <summary>
    /// Turn the boost on. Returns what actually changed (counts + facts), so callers report reality,
    /// not intent.
    /// </summary>
    public (int lowered, bool planSwitched, bool timer1ms) Activate(Process? game = null)
    {
        lock (_gate)
        {
            // Undoes the old boost first without an event. Otherwise the already-changed
            // priorities and plan would be recorded as the originals.
            if (Active) Deactivate(raise: false);

            var s = _settings.Current.Boost;
            var lowered = 0;
            var switched = false;

            // 1) Power plan → the best performance plan available.
            if (s.SwitchPowerPlan)
            {
                var from = PowerScheme.Active();
                var to = PowerScheme.BestPerformance();
                // The plan is recorded only if it actually switched. If it was already the best
                // plan, Deactivate leaves it alone.
                if (from is not null && to is not null && from != to && PowerScheme.SetActive(to))
                {
                    _previousPlan = from;
                    switched = true;
                }
            }

            // 2) Background apps → below normal (recorded so Deactivate can restore).
            if (s.LowerBackgroundApps)
                foreach (var p in Process.GetProcesses())
                    using (p)
                    {
                        // The game is never lowered, even if its name is in the list.
                        if (!BackgroundApps.Contains(p.ProcessName) || p.Id == game?.Id) continue;
                        try
                        {
                            var orig = p.PriorityClass;
                            // Idle, BelowNormal, High and RealTime are left untouched and not
                            // recorded.
                            if (orig is ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal)
                            {
                                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                                _lowered[p.Id] = (p.StartTime, orig);
                                lowered++;
                            }
                        }
                        catch { /* protected or gone — never our problem */ }
                    }

            // 3) The game itself → the configured priority (restored on Deactivate).
            if (game is not null)
            {
                try
                {
                    var orig = game.PriorityClass;
                    // Any other setting value maps to Normal.
                    game.PriorityClass = s.GamePriority switch
                    {
                        GamePriority.AboveNormal => ProcessPriorityClass.AboveNormal,
                        GamePriority.High        => ProcessPriorityClass.High,
                        _                        => ProcessPriorityClass.Normal,
                    };
                    // Recorded only after the new priority was set.
                    _game = (game.Id, game.StartTime, orig);
                    GameExe = game.ProcessName + ".exe";
                }
                catch (Exception e) { Log.Warn(e, "could not raise game priority"); }
            }

            // 4) 1ms timer — held for the boost's lifetime; dropped on Deactivate.
            if (s.TimerResolution1ms)
                _timerHeld = NtSetTimerResolution(10_000, true, out _) == 0;

            // Set even if no step changed anything, so Deactivate still runs and clears the state.
            Active = true;
            Since = DateTimeOffset.Now;
            Log.Info("boost on ({Game}): {Lowered} app(s) lowered, plan={Plan}, timer={Timer}",
                GameExe ?? "manual", lowered, switched, _timerHeld);
            // Handlers run while _gate is held.
            StateChanged?.Invoke(this, EventArgs.Empty);
            return (lowered, switched, _timerHeld);
        }
    }

    /// <summary>Undo everything Activate did — exactly, using the recorded originals.</summary>
    public void Deactivate() => Deactivate(raise: true);

    private void Deactivate(bool raise)
    {
        lock (_gate)
        {
            // When off there is nothing to undo, and no event is raised.
            if (!Active) return;

            foreach (var (pid, (started, orig)) in _lowered) Restore(pid, started, orig);
            _lowered.Clear();
            if (_game is { } g) Restore(g.Pid, g.Started, g.Orig);
            _game = null;

            // Only reached when a plan switch was recorded.
            if (_previousPlan is not null && !PowerScheme.SetActive(_previousPlan))
                PowerScheme.SetActive("381b4222-f694-41f0-9685-ff5bb260df2e"); // fall back to the OS default
            _previousPlan = null;

            // Releases the same 10_000 × 100 ns = 1 ms request.
            if (_timerHeld) NtSetTimerResolution(10_000, false, out _);
            _timerHeld = false;

            Log.Info("boost off ({Game})", GameExe ?? "manual");
            Active = false;
            GameExe = null;
            Since = null;
            // Activate's internal Deactivate passes false, so one Activate raises exactly one
            // event.
            if (raise) StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Restore one process's priority, but only if it's still the same process that ran.</summary>
    private static void Restore(int pid, DateTime started, ProcessPriorityClass orig)
    {
        try
        {
            // Throws if the pid is gone; that is caught below.
            using var p = Process.GetProcessById(pid);
            // Different StartTime = PID reused by a new process — not ours, don't touch it.
            if (p.StartTime == started) p.PriorityClass = orig;
        }
        catch { /* exited already */ }
    }

    /// <summary>
    /// Apps to lower: background sync clients, chat apps, launchers and helpers, matched by process name
    /// (case-insensitive).
    /// </summary>
    public static readonly HashSet<string> BackgroundApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "onedrive", "dropbox", "googledrivefs", "teams", "ms-teams", "slack", "skype",
        "epicgameslauncher", "eadesktop", "ubisoftconnect", "upc", "battle.net", "galaxyclient",
        "phoneexperiencehost", "widgets", "adobeipcbroker", "creative cloud", "ccxprocess",
        "icloudservices", "msedge"
    };
}
