/*
 * Wraps one Tweak as a bindable switch row: fixed facts are forwarded from the tweak, while the
 * on, working, supported and status values are observable fields. A flip of IsOn from the view is
 * handed to the owning TweaksViewModel through ToggleAsync. SetState lets the owner set the state
 * without that round trip, using a suppress flag around the assignments.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelneLix.App.Dialogs;
using VelneLix.Core;
using VelneLix.Core.Tweaks;

namespace VelneLix.App.ViewModels;

/// <summary>One row of the Tweaks page: a switch that does the work when it's flipped.</summary>
public sealed partial class TweakItem : ObservableObject
{
    private readonly TweaksViewModel _owner;
    /// <summary>
    /// True only inside SetState, where it stops OnIsOnChanged from forwarding the change.
    /// </summary>
    private bool _suppress;

    public Tweak Tweak { get; }
    public string Name => Tweak.Name;
    public string Description => Tweak.Description;
    public string CategoryKey => Tweak.Category.ToString().ToLowerInvariant();
    public bool Recommended => Tweak.Recommended;
    public bool NeedsReboot => Tweak.NeedsReboot;
    /// <summary>
    /// Only Moderate and Advanced get a label; any other risk gives null.
    /// </summary>
    public string? RiskText => Tweak.Risk switch
    {
        TweakRisk.Moderate => "Trade-off",
        TweakRisk.Advanced => "Advanced",
        _ => null,
    };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggle))] private bool _isOn;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggle))] private bool _isWorking;
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanToggle))] private bool _isSupported = true;

    /// <summary>
    /// Blocked while work is running. An unsupported tweak stays togglable while on, so it can
    /// still be turned off: IsSupported false with IsOn true gives true, and with IsOn false gives
    /// false.
    /// </summary>
    public bool CanToggle => !IsWorking && (IsSupported || IsOn);

    public TweakItem(Tweak tweak, TweaksViewModel owner)
    {
        Tweak = tweak;
        _owner = owner;
    }

    /// <summary>Sets the switch without triggering the apply/revert prompt.</summary>
    internal void SetState(bool on, bool supported)
    {
        _suppress = true;
        IsOn = on;
        IsSupported = supported;
        _suppress = false;
    }

    /// <summary>
    /// The toolkit calls this hook after IsOn actually changes; the owner's task is discarded
    /// rather than awaited.
    /// </summary>
    partial void OnIsOnChanged(bool value)
    {
        if (!_suppress) _ = _owner.ToggleAsync(this, value);
    }
}
