/*
 * Shows the license state from Main.License as a headline and a detail line, and routes
 * activation, trial start and sign-out through Main.Services.License. The outcome of each action
 * appears in Message, with MessageIsError marking failures, and successes are also sent to
 * Main.ShowToast. Title, Detail and MaskedKey are computed on read, so the view only sees new
 * values after Refresh raises change notifications for them. OnShown calls Refresh each time the
 * page appears.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using VelneLix.App.Dialogs;
using VelneLix.App.Services;
using VelneLix.Core;
using VelneLix.Core.Licensing;
using VelneLix.Core.Settings;

namespace VelneLix.App.ViewModels;

/// <summary>
/// Account page: license key, trial, purchase and recovery links.
/// </summary>
public sealed partial class AccountViewModel : ObservableObject, IPage
{
    public MainViewModel Main { get; }

    [ObservableProperty] private string _keyInput = "";
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    public AccountViewModel(MainViewModel main) => Main = main;

    /// <summary>
    /// Trial and Full are matched first; for any other kind, TrialUsed separates an ended trial
    /// from one never started.
    /// </summary>
    public string Title => Main.License.Kind switch
    {
        LicenseKind.Trial => "Your free trial is active",
        LicenseKind.Full => "VelneLix Full is active",
        _ when Main.License.TrialUsed => "Your free trial has ended",
        _ => "VelneLix isn't activated yet"
    };

    /// <summary>
    /// The trial line combines FormatLeft's remaining time with the local expiry as day, short
    /// month and 24-hour time; a null ExpiresAt interpolates as an empty string.
    /// </summary>
    public string Detail => Main.License.Kind switch
    {
        LicenseKind.Trial => $"{MainViewModel.FormatLeft(Main.License.TrialLeft)} left with every feature unlocked. Ends " +
                             $"{Main.License.ExpiresAt?.ToLocalTime():d MMM, HH:mm}.",
        LicenseKind.Full => "Every feature, every update, for as long as you use this PC.",
        _ when Main.License.TrialUsed => "Your tweaks stay applied and you can still undo them anytime. " +
                                         "Get VelneLix to keep optimizing.",
        _ => "Start a free 3-day trial with every feature. No payment details needed."
    };

    public string MaskedKey => Main.License.MaskedKey;

    /// <summary>A short version of the machine ID users can read back to support.</summary>
    public string MachineId => Hwid.Value[..12].ToUpperInvariant();

    /// <summary>
    /// These three properties have no backing fields, so bindings to them only update when these
    /// notifications are raised.
    /// </summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(MaskedKey));
    }

    public void OnShown() => Refresh();

    private void Say(string text, bool error)
    {
        Message = text;
        MessageIsError = error;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Cleared before the await so the previous result is not left on screen while the call
        // runs.
        Message = null;
        var (ok, text) = await Main.Services.License.ActivateAsync(KeyInput);
        // The service returns a success flag plus user-facing text; the text is shown in both
        // cases and marked as an error only when the flag is false.
        Say(text, !ok);
        if (ok)
        {
            // The key box is cleared only on success, so a mistyped key stays in place to be
            // corrected.
            KeyInput = "";
            Main.ShowToast(text);
        }
    }

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        Message = null;
        var (ok, text) = await Main.Services.License.StartTrialAsync();
        Say(text, !ok);
        if (ok)
        {
            Main.ShowToast(text);
        }
    }

    [RelayCommand]
    private static void Buy() => Web.Open(AppInfo.BuyUrl);

    [RelayCommand]
    private static void Recover() => Web.Open(AppInfo.SiteUrl + "/#recover");

    [RelayCommand]
    private static void Support() => Web.Open(AppInfo.SupportUrl);

    [RelayCommand]
    private void SignOut()
    {
        // Dialog.Confirm returning false leaves the license untouched and shows no message.
        if (!Dialog.Confirm("Remove the license from this PC?",
                "VelneLix will lock on this PC. Your key stays yours. To move it to a new PC, " +
                "message support and we'll reset it.", "Remove license"))
        {
            return;
        }

        Main.Services.License.SignOut();
        Say("The license was removed from this PC.", false);
    }
}
