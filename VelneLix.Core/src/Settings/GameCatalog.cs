namespace VelneLix.Core.Settings;

/// <summary>Popular games, by the program name they run under, for the default watch list and friendly names.</summary>
public static class GameCatalog
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs2.exe"] = "Counter-Strike 2",
        ["valorant-win64-shipping.exe"] = "VALORANT",
        ["fortniteclient-win64-shipping.exe"] = "Fortnite",
        ["r5apex.exe"] = "Apex Legends",
        ["league of legends.exe"] = "League of Legends",
        ["dota2.exe"] = "Dota 2",
        ["overwatch.exe"] = "Overwatch 2",
        ["rocketleague.exe"] = "Rocket League",
        ["cod.exe"] = "Call of Duty",
        ["rainbowsix.exe"] = "Rainbow Six Siege",
        ["tslgame.exe"] = "PUBG: Battlegrounds",
        ["gta5.exe"] = "Grand Theft Auto V",
        ["eldenring.exe"] = "Elden Ring",
        ["cyberpunk2077.exe"] = "Cyberpunk 2077",
        ["destiny2.exe"] = "Destiny 2",
        ["escapefromtarkov.exe"] = "Escape from Tarkov",
        ["rustclient.exe"] = "Rust",
        ["bf2042.exe"] = "Battlefield 2042",
        ["marvel-win64-shipping.exe"] = "Marvel Rivals",
        ["helldivers2.exe"] = "Helldivers 2",
    };

    /// <summary>Lowercase, each ending in .exe.</summary>
    public static IReadOnlyList<string> DefaultExecutables { get; } = Names.Keys.ToList();

    /// <summary>The game's name when it is known, else the program name without .exe.</summary>
    public static string DisplayName(string exe) => Names.TryGetValue(exe, out var name) ? name
        : exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
}
