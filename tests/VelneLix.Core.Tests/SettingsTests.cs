/*
 * Tests SettingsStore persistence. Every Update writes the file at once, Export and Import copy
 * settings between stores, Reset returns the defaults, and unreadable files are refused or set
 * aside. Tests open a second store on the same file to prove a change reached disk. GameCatalog's
 * default list and display names are checked here too.
 */
using VelneLix.Core.Settings;
using static VelneLix.Core.Tests.Kit;

namespace VelneLix.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Update_is_saved_at_once_and_reloaded_with_enums_as_names()
    {
        var file = TempFile("settings.json");
        // Games starts as the default list, so the added name is appended after it.
        new SettingsStore(file).Update(s => { s.General.Accent = "#9B7BFF"; s.Boost.GamePriority = GamePriority.AboveNormal; s.Boost.Games.Add("mygame.exe"); });

        var reloaded = new SettingsStore(file).Current;
        Assert.Equal("#9B7BFF", reloaded.General.Accent);
        Assert.Equal(GamePriority.AboveNormal, reloaded.Boost.GamePriority);
        Assert.Equal(GameCatalog.DefaultExecutables.Append("mygame.exe"), reloaded.Boost.Games);
        Assert.Contains("\"AboveNormal\"", File.ReadAllText(file));
    }

    [Fact]
    public void Export_then_import_carries_the_settings_and_reset_restores_defaults()
    {
        var a = new SettingsStore(TempFile());
        a.Update(s => { s.Safety.SkipRebootTweaks = true; s.Boost.Games = ["x.exe"]; });
        var exported = TempFile("export.json");
        a.Export(exported);

        var bFile = TempFile();
        var b = new SettingsStore(bFile);
        b.Import(exported);
        Assert.True(new SettingsStore(bFile).Current.Safety.SkipRebootTweaks);
        Assert.Equal(["x.exe"], b.Current.Boost.Games);

        b.Reset();
        Assert.False(new SettingsStore(bFile).Current.Safety.SkipRebootTweaks);
        Assert.Equal("#00E5FF", b.Current.General.Accent);
        Assert.Equal(GameCatalog.DefaultExecutables, b.Current.Boost.Games);
    }

    [Theory]
    [InlineData("this is not json")]
    [InlineData("null")]
    [InlineData("[1, 2]")]
    [InlineData("{\"General\": null}")]
    [InlineData("{\"Boost\": {\"GamePriority\": \"Turbo\"}}")]
    public void Import_of_a_bad_file_is_refused_and_changes_nothing(string content)
    {
        // Each content fails in a different way: not JSON, a null document, an array, a null
        // section, or an enum name that does not exist. Import must throw and keep the earlier
        // accent.
        var store = new SettingsStore(TempFile());
        store.Update(s => s.General.Accent = "#FFB547");
        var bad = TempFile("bad.json");
        File.WriteAllText(bad, content);

        Assert.ThrowsAny<Exception>(() => store.Import(bad));
        Assert.Equal("#FFB547", store.Current.General.Accent);
    }

    [Fact]
    public void A_damaged_settings_file_is_set_aside_and_defaults_used()
    {
        var file = TempFile("settings.json");
        File.WriteAllText(file, "{ broken");

        // AutoBoost being true shows the defaults were loaded, and the broken file is kept aside
        // under a settings.json.corrupt- name.
        Assert.True(new SettingsStore(file).Current.Boost.AutoBoost);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "settings.json.corrupt-*"));
    }

    /// <summary>
    /// CS2.EXE finds the same friendly name as cs2.exe, and an unknown program falls back to its
    /// name without .exe.
    /// </summary>
    [Theory]
    [InlineData("cs2.exe", "Counter-Strike 2")]
    [InlineData("CS2.EXE", "Counter-Strike 2")]
    [InlineData("mygame.exe", "mygame")]
    public void Game_names_are_friendly_or_the_program_name(string exe, string name)
        => Assert.Equal(name, GameCatalog.DisplayName(exe));

    [Fact]
    public void Default_games_are_distinct_lowercase_exe_names()
    {
        Assert.NotEmpty(GameCatalog.DefaultExecutables);
        // Default names must be lower case and end in .exe, and the list must hold no duplicates.
        Assert.All(GameCatalog.DefaultExecutables, g => Assert.Matches(@"^[a-z0-9 _.()+\-]{1,100}\.exe$", g));
        Assert.Equal(GameCatalog.DefaultExecutables.Count, GameCatalog.DefaultExecutables.Distinct().Count());
    }
}
