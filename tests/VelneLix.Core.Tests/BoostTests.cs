using System.Diagnostics;
using VelneLix.Core.Boost;
using VelneLix.Core.Settings;
using VelneLix.Core.Sys;
using static VelneLix.Core.Tests.Kit;

namespace VelneLix.Core.Tests;

/// <summary>
/// Game Boost as AppServices builds it, with the powercfg stand-in: Activate switches to the best
/// plan, lowers a running background app, raises the game and holds the 1 ms timer; Deactivate puts
/// plan and priorities back.
/// </summary>
[Collection("powercfg")]
public class BoostTests
{
    public BoostTests() => FreshStubs();

    [Fact]
    public void Activate_switches_plan_and_priorities_and_Deactivate_puts_them_back()
    {
        var dir = Path.GetDirectoryName(TempFile())!;
        Process Run(string name)
        {
            File.Copy("/bin/sleep", Path.Combine(dir, name));
            return Process.Start(Path.Combine(dir, name), "60");
        }
        using var app = Run("slack");
        using var game = Run("mygame");
        var boost = new GameBoost(new SettingsStore(TempFile("settings.json")));
        try
        {
            // One app lowered, plan switched, 1 ms timer held (ntdll stand-in of stubs/native).
            Assert.Equal((1, true, true), boost.Activate(game));
            Assert.Equal(Ultimate, PowerScheme.Active());
            Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetProcessById(app.Id).PriorityClass);
            Assert.Equal(ProcessPriorityClass.High, Process.GetProcessById(game.Id).PriorityClass);
            Assert.Equal("mygame.exe", boost.GameExe);

            boost.Deactivate();

            Assert.False(boost.Active);
            Assert.Equal(Balanced, PowerScheme.Active());
            Assert.Equal(ProcessPriorityClass.Normal, Process.GetProcessById(app.Id).PriorityClass);
            Assert.Equal(ProcessPriorityClass.Normal, Process.GetProcessById(game.Id).PriorityClass);
        }
        finally { app.Kill(); game.Kill(); }
    }
}
