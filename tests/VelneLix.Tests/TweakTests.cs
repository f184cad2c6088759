using System.Linq;
using Microsoft.Win32;
using VelneLix;
using Xunit;

// The tweaks as the program applies and restores them, through the stand-ins of stubs/env.sh.
[Collection("Backup")]
public class TweakTests : BackupFixture
{
    static Tweak ById(string id) { return Tweaks.All().Single(t => t.Id == id); }

    [Fact]
    public void Apply_MakesTheTweakApplied()
    {
        var t = ById("gamemode");
        try
        {
            t.Apply(delegate { });
            Assert.True(t.IsApplied());
            Assert.Equal(1, Get(@"HKCU\Software\Microsoft\GameBar", "AllowAutoGameMode"));
        }
        finally { Tweaks.RestoreAll(delegate { }); }
    }

    [Fact]
    public void RestoreAll_PutsOriginalsBack_AndDeletesAbsentValues()
    {
        var t = ById("gamemode");
        var before = t.Regs().Select(r => Get(r.Path, r.Name)).ToList();
        using (var k = Reg.Open(K, true)) k.SetValue("A", 5, RegistryValueKind.DWord);
        RegSet.D(K, "A", 1).Apply();
        RegSet.S(K, "B", "x").Apply();
        t.Apply(delegate { });

        Tweaks.RestoreAll(delegate { });

        Assert.Equal(5, Get(K, "A"));
        Assert.Null(Get(K, "B"));
        Assert.Equal(before, t.Regs().Select(r => Get(r.Path, r.Name)).ToList());
        Assert.Equal(0, Backup.Count);
    }

    // The POWER entry (plan active before) and the BCD entry go back through powercfg and bcdedit.
    [Fact]
    public void PowerPlanAndBootEntry_AreRestored()
    {
        string plan = Power.Active();
        var power = ById("power");
        var tick = ById("dyntick");
        bool tickBefore = tick.IsApplied();

        power.Apply(delegate { });
        tick.Apply(delegate { });
        Assert.True(power.IsApplied());
        Assert.True(Power.PlanExists());
        Assert.True(tick.IsApplied());

        Tweaks.RestoreAll(delegate { });

        Assert.Equal(plan, Power.Active());
        Assert.False(Power.PlanExists());
        Assert.Equal(tickBefore, tick.IsApplied());
    }

    // A scanned tweak that found no value, or whose scan throws, is not applied.
    [Fact]
    public void EmptyOrFailingValueList_IsNotApplied()
    {
        var nagle = ById("nagle");   // no network interface in the registry here: the scan finds no value
        Assert.Empty(nagle.Regs());
        Assert.False(nagle.IsApplied());
        Assert.False(new Tweak { Regs = () => { throw new System.UnauthorizedAccessException(); } }.IsApplied());
    }
}
