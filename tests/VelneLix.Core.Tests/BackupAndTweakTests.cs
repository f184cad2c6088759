/*
 * Tests how the backup store encodes values and records power plans, then runs TweakEngine through
 * a batch apply, a single revert and its recommended set. BackupCodecTests touch no system state.
 * PowerTests change the active scheme through powercfg, so they share one collection and each
 * starts from FreshStubs. Several tests reopen a store on the same file, which shows what reached
 * disk and not only what is in memory.
 */
using System.Diagnostics;
using Microsoft.Win32;
using VelneLix.Core.Backup;
using VelneLix.Core.Settings;
using VelneLix.Core.Sys;
using VelneLix.Core.Tweaks;
using static VelneLix.Core.Tests.Kit;

namespace VelneLix.Core.Tests;

public class BackupCodecTests
{
    /// <summary>
    /// Each row holds a kind, the value to encode and the value Decode must return. DWord -1 comes
    /// back as uint.MaxValue, 4294967295, and a MultiString keeps its trailing empty string.
    /// </summary>
    public static TheoryData<RegistryValueKind, object, object> Values => new()
    {
        { RegistryValueKind.DWord, -1, uint.MaxValue },
        { RegistryValueKind.DWord, 24, 24u },
        { RegistryValueKind.QWord, 1L << 40, 1L << 40 },
        { RegistryValueKind.String, "High", "High" },
        { RegistryValueKind.ExpandString, @"%SystemRoot%\x", @"%SystemRoot%\x" },
        { RegistryValueKind.Binary, new byte[] { 0, 1, 255 }, new byte[] { 0, 1, 255 } },
        { RegistryValueKind.MultiString, new[] { "10.0.0.2", "" }, new[] { "10.0.0.2", "" } },
    };

    [Theory, MemberData(nameof(Values))]
    public void Value_codec_round_trips(RegistryValueKind kind, object value, object expected)
        => Assert.Equal(expected, BackupStore.Decode(kind, BackupStore.Encode(kind, value)));

    [Fact]
    public void A_damaged_backup_file_is_set_aside()
    {
        var file = TempFile("backup.json");
        // Two entries for the same TweakId count as damage. The store must load empty and move the
        // file aside under a backup.json.corrupt- name.
        File.WriteAllText(file, "[{\"TweakId\":\"a\"},{\"TweakId\":\"a\"}]");
        Assert.Empty(new BackupStore(file).Entries);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "backup.json.corrupt-*"));
    }
}

[Collection("powercfg")]
public class PowerTests
{
    public PowerTests() => FreshStubs();

    [Theory]
    [InlineData(Balanced, Balanced)]
    [InlineData("0badc0de-0000-4000-8000-000000000000", Balanced)] // gone since: falls back to Balanced
    [InlineData(High, High)]
    public void Backup_keeps_the_first_plan_and_restores_it(string first, string restored)
    {
        var file = TempFile("backup.json");
        var backup = new BackupStore(file);
        backup.RecordPowerScheme("power_plan", first);
        backup.RecordPowerScheme("power_plan", Ultimate);       // a later capture never replaces the original
        Assert.True(PowerScheme.SetActive(Ultimate));

        // Reloading shows one entry holding one original, whose Data is the first scheme. After
        // Restore that entry is gone from disk too, and a scheme that no longer exists restores as
        // Balanced.
        var reloaded = new BackupStore(file);
        Assert.Equal(first, Assert.Single(Assert.Single(reloaded.Entries).Originals).Data);
        Assert.True(reloaded.Restore("power_plan"));
        Assert.Equal(restored, PowerScheme.Active());
        Assert.False(new BackupStore(file).Has("power_plan"));
    }

    private static (TweakEngine Engine, BackupStore Backup, SettingsStore Settings) Engine()
    {
        var backup = new BackupStore(TempFile("backup.json"));
        var settings = new SettingsStore(TempFile("settings.json"));
        return (new TweakEngine(backup, settings), backup, settings);
    }

    private static PowerPlanTweak Plan(string id) => new() { Id = id, Name = id, Description = "", Category = TweakCategory.Cpu };

    /// <summary>
    /// Collects every progress message in order, so the test can read the first one.
    /// </summary>
    private sealed class Messages : List<string>, IProgress<string> { public void Report(string value) => Add(value); }

    [Fact]
    public async Task Batch_reports_each_outcome_and_revert_puts_the_plan_back()
    {
        var (engine, backup, settings) = Engine();
        var plan = Plan("power_plan");
        var noTargets = new RegistryTweak() { Id = "none", Name = "none", Description = "", Category = TweakCategory.Gpu };
        var progress = new Messages();

        // The first tweak activates Ultimate, so the second power-plan tweak finds it already
        // active. The RegistryTweak with no targets is Unsupported, and only the first tweak
        // counts as Applied.
        var result = await engine.ApplyAsync([plan, Plan("power_plan_again"), noTargets], progress);

        Assert.Equal([TweakOutcome.Applied, TweakOutcome.AlreadyApplied, TweakOutcome.Unsupported], result.Results.Select(r => r.Outcome));
        Assert.Equal((1, 0), (result.Applied, result.Failed));
        Assert.Equal(Ultimate, PowerScheme.Active());
        // No System Restore here: the attempt is announced, reported as not made and not recorded.
        Assert.StartsWith("Creating", progress[0]);
        Assert.False(result.RestorePointCreated);
        Assert.Null(settings.Current.LastRestorePoint);
        Assert.True(backup.Has("power_plan"));

        // Reverting restores Balanced from the backup and removes that entry, so RevertAllAsync
        // has nothing left and returns 0.
        Assert.Equal(TweakOutcome.Reverted, (await engine.RevertAsync(plan)).Outcome);
        Assert.Equal(Balanced, PowerScheme.Active());
        Assert.Equal(0, await engine.RevertAllAsync());
    }

    [Fact]
    public async Task Batch_fails_a_tweak_with_its_message_when_no_performance_plan_exists()
    {
        // With the High and Ultimate schemes deleted, the tweak fails with that message, records
        // no backup and leaves Balanced active.
        foreach (var guid in new[] { High, Ultimate }) Process.Start("powercfg.exe", "/delete " + guid).WaitForExit();
        var (engine, backup, _) = Engine();

        var r = Assert.Single((await engine.ApplyAsync([Plan("power_plan")])).Results);

        Assert.Equal((TweakOutcome.Failed, "No performance power plan is available on this PC."), (r.Outcome, r.Message));
        Assert.False(backup.Has("power_plan"));
        Assert.Equal(Balanced, PowerScheme.Active());
    }

    [Fact]
    public void Recommended_set_leaves_out_applied_and_skipped_reboot_tweaks()
    {
        var (engine, _, settings) = Engine();
        Assert.Contains(engine.RecommendedSet(), t => t.Id == "power_plan");
        Assert.Contains(engine.RecommendedSet(), t => t.NeedsReboot);

        // With High active the power-plan tweak counts as applied, and SkipRebootTweaks drops
        // tweaks that need a reboot. The rest must still be non-empty and all recommended.
        PowerScheme.SetActive(High);
        settings.Update(s => s.Safety.SkipRebootTweaks = true);
        var set = engine.RecommendedSet().ToList();
        Assert.DoesNotContain(set, t => t.Id == "power_plan" || t.NeedsReboot || !t.Recommended);
        Assert.NotEmpty(set);
    }
}
