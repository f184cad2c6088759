/*
 * Records each tweak's outcome and summarizes a batch: how many were applied or failed, and
 * whether any applied tweak wants a reboot.
 */
using Microsoft.Win32;
using VelneLix.Core.Sys;

namespace VelneLix.Core.Tweaks;

public sealed record TweakResult(Tweak Tweak, TweakOutcome Outcome, string? Message = null);

public sealed record BatchResult(IReadOnlyList<TweakResult> Results, bool RestorePointCreated)
{
    public int Applied => Results.Count(r => r.Outcome == TweakOutcome.Applied);
    public int Failed => Results.Count(r => r.Outcome == TweakOutcome.Failed);
    /// <summary>
    /// Only applied tweaks count here, so a failed NeedsReboot tweak does not trigger a reboot
    /// suggestion.
    /// </summary>
    public bool RebootSuggested => Results.Any(r => r.Outcome == TweakOutcome.Applied && r.Tweak.NeedsReboot);
}
