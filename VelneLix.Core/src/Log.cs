using Serilog;

namespace VelneLix.Core;

/// <summary>
/// The one place logging is set up. Everything logs through this; nothing else
/// touches Serilog directly, so rotation, level and output can change in one spot.
/// </summary>
public static class Log
{
    private static bool _initialized;

    /// <summary>
    /// Stays Logger.None until Init runs, so calls made earlier are dropped rather than throwing.
    /// </summary>
    private static Serilog.ILogger _log = Serilog.Core.Logger.None;

    public static string Folder => Paths.Logs;

    public static void Init(bool verbose = false)
    {
        // Later calls are ignored, so the verbose flag passed on the first call wins.
        if (_initialized) return;
        try
        {
            // Files roll daily and at 5,000,000 bytes, and 7 files are kept; shared lets more than
            // one process append to the same log.
            _log = new Serilog.LoggerConfiguration()
                .MinimumLevel.Is(verbose ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information)
                .WriteTo.File(
                    Path.Combine(Paths.Logs, "velnelix-.log"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 5_000_000,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} {Level:u3} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }
        catch
        {
            // A dead log file must never take the app down with it.
            _log = Serilog.Core.Logger.None;
        }
        // Set even when setup failed, so a broken log target is not retried and logging stays
        // silent for the rest of the run.
        _initialized = true;
    }

    public static void Info(string template, params object[] args) => _log.Information(template, args);

    public static void Debug(string template, params object[] args) => _log.Debug(template, args);

    public static void Warn(string template, params object[] args) => _log.Warning(template, args);

    public static void Warn(Exception ex, string template, params object[] args)
        => _log.Warning(ex, template, args);

    public static void Error(Exception ex, string template, params object[] args)
        => _log.Error(ex, template, args);

    /// <summary>
    /// Disposing the logger is what flushes pending writes to the file sink.
    /// </summary>
    public static void Flush() => (_log as IDisposable)?.Dispose();
}
