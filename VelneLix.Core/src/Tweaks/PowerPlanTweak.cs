using VelneLix.Core.Backup;
using VelneLix.Core.Sys;

namespace VelneLix.Core.Tweaks;

/// <summary>
/// Switches to the best performance power plan available, recording the
/// previous plan so it can be restored.
/// </summary>
public sealed class PowerPlanTweak : Tweak
{
    public override bool IsApplied()
    {
        string? guid = PowerScheme.Active();
        return guid != null && PowerScheme.IsPerformancePlan(guid);
    }

    public override void Apply(BackupStore backup)
    {
        // Fallback plan recorded when the active plan cannot be read.
        string current = PowerScheme.Active() ?? "381b4222-f694-41f0-9685-ff5bb260df2e";
        string target = PowerScheme.BestPerformance()
            ?? throw new InvalidOperationException("No performance power plan is available on this PC.");
        // Already on the target: nothing is recorded, so Revert finds no preimage for this Id.
        if (current == target) return;
        // Recorded before switching, so a refused switch still leaves a restorable entry.
        backup.RecordPowerScheme(Id, current);
        if (!PowerScheme.SetActive(target))
            throw new InvalidOperationException("Windows refused to switch the power plan.");
    }
}
