namespace VelneLix.Core;

/// <summary>Where the app keeps things.</summary>
public static class Paths
{
    /// <summary>Per-user: settings, license, logs.</summary>
    public static string UserData { get; } = Ensure(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelneLix"));

    /// <summary>Per-machine: backups that must survive a user switch.</summary>
    public static string MachineData { get; } = Ensure(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelneLix"));

    /// <summary>
    /// Re-creates the folder on every read, so logging still finds it if it was deleted while the
    /// app runs.
    /// </summary>
    public static string Logs => Ensure(Path.Combine(UserData, "logs"));

    public static string SettingsFile => Path.Combine(UserData, "settings.json");

    public static string TokenFile => Path.Combine(UserData, "license.bin");

    public static string BackupFile => Path.Combine(MachineData, "backup.json");

    /// <summary>
    /// Returns dir whether or not creation worked, so the static initialisers of Paths never throw.
    /// </summary>
    private static string Ensure(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { /* surfaced when a file is actually written */ }
        return dir;
    }
}
