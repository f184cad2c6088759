using System.Diagnostics;

namespace VelneLix.Core.Sys;

/// <summary>Runs a Windows tool from the system folder, hidden, so one earlier on PATH is never picked up.</summary>
internal static class Cmd
{
    /// <summary>Exit code and standard output; -1 and "" when the tool could not be started.</summary>
    public static (int Exit, string Output) Run(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            })!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
        catch (Exception ex) { Log.Warn(ex, "{Exe} {Args} could not run", exe, args); return (-1, ""); }
    }
}
