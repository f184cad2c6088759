using System.Diagnostics;

namespace VelneLix.App.Services;

/// <summary>Hands links and folders to Windows: the default browser and Explorer.</summary>
public static class Web
{
    /// <summary>Opens the address in the default browser (the shell picks the program).</summary>
    public static void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    /// <summary>Opens the folder in Explorer.</summary>
    public static void OpenFolder(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true })?.Dispose();
}
