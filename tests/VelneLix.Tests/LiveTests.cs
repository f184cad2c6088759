using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VelneLix;
using Xunit;

// Game mode through the user32 stand-in, which takes the foreground window from
// $VELNELIX_STATE/foreground. Screen bounds come from Mono's WinForms, so this needs a display (Xvfb).
[Collection("Backup")]
public class LiveTests
{
    static bool WaitFor(Func<bool> ok) { for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100); return ok(); }

    [Theory, InlineData(true), InlineData(false)]
    public void FullScreenGame_LowersBrowsersUntilItCloses(bool gameCloses)
    {
        string dir = Path.Combine(Path.GetTempPath(), "velnelix-live-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.Copy("/bin/sleep", Path.Combine(dir, "chrome"));
        File.Copy("/bin/sleep", Path.Combine(dir, "mygame"));
        string fg = Path.Combine(Environment.GetEnvironmentVariable("VELNELIX_STATE"), "foreground");
        var browser = Process.Start(Path.Combine(dir, "chrome"), "60");
        var game = Process.Start(Path.Combine(dir, "mygame"), "60");
        try
        {
            // Under Mono, Start can return before the exec: the game is shown once both run as themselves.
            Assert.True(WaitFor(() => Process.GetProcessById(browser.Id).ProcessName == "chrome" && Process.GetProcessById(game.Id).ProcessName == "mygame"));
            var s = Screen.PrimaryScreen.Bounds;
            File.WriteAllText(fg, game.Id + " " + s.Left + " " + s.Top + " " + s.Right + " " + s.Bottom);
            Live.GameOn = true;
            Live.Update();
            Assert.True(WaitFor(() => Live.CurrentGame == "mygame"));
            // CurrentGame is set just before the browsers are lowered, so the priority is waited for too.
            Assert.True(WaitFor(() => Process.GetProcessById(browser.Id).PriorityClass == ProcessPriorityClass.BelowNormal));

            if (gameCloses) { game.Kill(); Assert.True(WaitFor(() => Live.CurrentGame == null)); }
            else Live.Shutdown();

            Assert.Equal(ProcessPriorityClass.Normal, Process.GetProcessById(browser.Id).PriorityClass);
        }
        finally
        {
            Live.Shutdown();
            File.Delete(fg);
            foreach (var p in new[] { browser, game }) try { p.Kill(); p.WaitForExit(); } catch { }
            Directory.Delete(dir, true);
        }
    }
}
