/*
 * Binds the boost toggles and the game priority to SettingsStore.Current.Boost, writing every
 * change through Set, which persists it with S.Update, raises that property's change and calls
 * Main.RaiseBoost. Games mirrors B.Games sorted by display name and is rebuilt by Reload at
 * construction, whenever the page is shown and after each add, remove or reset. Typed or browsed
 * names pass through NormalizeExe before they are compared with or added to the stored list, so
 * entries share one lowercase file-name form.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VelneLix.Core.Settings;

namespace VelneLix.App.ViewModels;

/// <summary>One program name on the watch list.</summary>
public sealed record GameItem(string Exe, string Name);

/// <summary>Boost page: what runs when a game launches, and which games trigger it.</summary>
public sealed partial class BoostViewModel : ObservableObject, IPage
{
    public MainViewModel Main { get; }
    private SettingsStore S => Main.Services.Settings;
    private BoostSettings B => S.Current.Boost;

    public ObservableCollection<GameItem> Games { get; } = new();

    [ObservableProperty] private string _newGame = "";

    public BoostViewModel(MainViewModel main)
    {
        Main = main;
        Reload();
    }

    public void OnShown() => Reload();

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the AutoBoost setter raises a
    /// change for "AutoBoost" without passing it explicitly.
    /// </summary>
    private void Set(Action<AppSettings> change, [CallerMemberName] string? name = null)
    {
        S.Update(change);
        OnPropertyChanged(name);
        Main.RaiseBoost();
    }

    public bool AutoBoost
    {
        get => B.AutoBoost;
        set => Set(s => s.Boost.AutoBoost = value);
    }

    public bool AutoRevert
    {
        get => B.AutoRevert;
        set => Set(s => s.Boost.AutoRevert = value);
    }

    public bool LowerBackgroundApps
    {
        get => B.LowerBackgroundApps;
        set => Set(s => s.Boost.LowerBackgroundApps = value);
    }

    public bool SwitchPowerPlan
    {
        get => B.SwitchPowerPlan;
        set => Set(s => s.Boost.SwitchPowerPlan = value);
    }

    public bool TimerResolution1ms
    {
        get => B.TimerResolution1ms;
        set => Set(s => s.Boost.TimerResolution1ms = value);
    }

    /// <summary>
    /// The enum is exposed by name for binding; a value that does not parse is ignored, with no
    /// settings write and no notification.
    /// </summary>
    public string Priority
    {
        get => B.GamePriority.ToString();
        set
        {
            if (Enum.TryParse<GamePriority>(value, out var p))
            {
                Set(s => s.Boost.GamePriority = p);
            }
        }
    }

    public string GamesTitle => $"Games VelneLix watches ({Games.Count})";

    /// <summary>
    /// Rebuilt from scratch rather than patched, ordered case-insensitively by display name, then
    /// GamesTitle is raised because its count may have changed.
    /// </summary>
    private void Reload()
    {
        Games.Clear();
        foreach (var exe in B.Games.OrderBy(GameCatalog.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            Games.Add(new GameItem(exe, GameCatalog.DisplayName(exe)));
        }

        OnPropertyChanged(nameof(GamesTitle));
    }

    /// <summary>A game name is one file name of up to 100 lowercase letters, digits, spaces and _ . ( ) + -, ending in .exe.</summary>
    [GeneratedRegex(@"^[a-z0-9 _.()+\-]{1,100}\.exe$")]
    private static partial Regex ExeRe();

    /// <summary>
    /// Returns a lowercase file name ending in .exe, or null when the input is empty or fails
    /// ExeRe. For example, ` "C:\Games\CS2" ` is trimmed of spaces and quotes, reduced to "CS2",
    /// lowered to "cs2" and given ".exe", giving "cs2.exe".
    /// </summary>
    internal static string? NormalizeExe(string? input)
    {
        var value = (input ?? "").Trim().Trim('"');
        if (value.Length == 0)
        {
            return null;
        }

        // GetFileName drops any folder part, so a pasted full path reduces to just the program
        // name.
        value = Path.GetFileName(value).ToLowerInvariant();
        if (!value.EndsWith(".exe", StringComparison.Ordinal))
        {
            value += ".exe";
        }

        return ExeRe().IsMatch(value) ? value : null;
    }

    [RelayCommand]
    private void AddGame()
    {
        var exe = NormalizeExe(NewGame);
        if (exe is null)
        {
            Main.ShowToast("Type the game's program name, like cs2.exe, or use Browse.", true);
            return;
        }
        // The duplicate check compares the normalized form, so "CS2" and "cs2.exe" count as the
        // same game.
        if (B.Games.Contains(exe))
        {
            Main.ShowToast($"{GameCatalog.DisplayName(exe)} is already on your list.");
            return;
        }

        S.Update(s => s.Boost.Games.Add(exe));
        NewGame = "";
        Reload();
        Main.ShowToast($"Added {GameCatalog.DisplayName(exe)}. Auto-boost will start when it launches.");
    }

    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a game",
            Filter = "Programs (*.exe)|*.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The chosen file goes through AddGame, so browsed files get the same normalization,
        // validation and duplicate check as typed names.
        NewGame = Path.GetFileName(dialog.FileName);
        AddGame();
    }

    [RelayCommand]
    private void RemoveGame(GameItem? game)
    {
        if (game is null)
        {
            return;
        }

        // Removes by the stored Exe string, which is the exact value Reload put into the GameItem.
        S.Update(s => s.Boost.Games.Remove(game.Exe));
        Reload();
    }

    [RelayCommand]
    private void ResetGames()
    {
        // Replaces the whole list with a new list copied from DefaultExecutables, dropping any
        // games the user added.
        S.Update(s => s.Boost.Games = GameCatalog.DefaultExecutables.ToList());
        Reload();
        Main.ShowToast("Game list reset to the defaults.");
    }
}
