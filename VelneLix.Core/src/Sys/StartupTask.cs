namespace VelneLix.Core.Sys;

/// <summary>
/// Starts VelneLix at logon, minimised to the tray, through a Task Scheduler task that runs with
/// highest rights (a Run key can't start an elevated app). Creating it needs administrator rights.
/// </summary>
public static class StartupTask
{
    private const string Name = "VelneLix";

    public static bool IsEnabled() => Cmd.Run("schtasks.exe", $"/Query /TN {Name}").Exit == 0;

    /// <summary>True when Windows accepted the change.</summary>
    public static bool SetEnabled(bool enabled) => enabled
        ? Cmd.Run("schtasks.exe", $"/Create /F /TN {Name} /SC ONLOGON /RL HIGHEST /TR \"\\\"{Environment.ProcessPath}\\\" --minimized\"").Exit == 0
        : !IsEnabled() || Cmd.Run("schtasks.exe", $"/Delete /F /TN {Name}").Exit == 0;
}
