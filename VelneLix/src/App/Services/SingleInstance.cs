using System.Threading;

namespace VelneLix.App.Services;

/// <summary>Ensures one VelneLix per session. A second launch signals the named event and exits;
/// the first instance raises its window.</summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The Local\ prefix scopes both names to the current session, so each signed-in user can run
    /// their own copy.
    /// </summary>
    private const string MutexName = @"Local\VelneLix.SingleInstance.v1";
    private const string EventName = @"Local\VelneLix.Show.v1";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly RegisteredWaitHandle _wait;

    private SingleInstance(Mutex mutex, EventWaitHandle show, Action onShow)
    {
        _mutex = mutex;
        _show = show;
        // -1 = no timeout; fires once per signal (auto-reset event), holds no thread between.
        _wait = ThreadPool.RegisterWaitForSingleObject(show, (_, _) => onShow(), null, -1, executeOnlyOnce: false);
    }

    /// <returns>This instance if it's the first, otherwise null (the other instance was asked to
    /// show its window instead).</returns>
    public static SingleInstance? TryAcquire(Action onShowRequested)
    {
        // Being created with initial ownership means the calling thread holds the mutex until
        // Dispose.
        var mutex = new Mutex(true, MutexName, out var first);
        if (!first)
        {
            // Setting the event wakes the first instance's registered wait, which raises its
            // window.
            try { using var existing = EventWaitHandle.OpenExisting(EventName); existing.Set(); }
            catch { /* first instance may be mid-shutdown; exiting either way is correct */ }
            mutex.Dispose();
            return null;
        }

        // Only the first instance creates the event. Later launches open it by name.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        return new SingleInstance(mutex, show, onShowRequested);
    }

    public void Dispose()
    {
        // Unregister before disposing the event, so the callback never waits on a closed handle.
        _wait.Unregister(null);
        _show.Dispose();
        // ReleaseMutex only succeeds on the thread that acquired the mutex.
        try { _mutex.ReleaseMutex(); } catch { /* not held in edge cases */ }
        _mutex.Dispose();
    }
}
