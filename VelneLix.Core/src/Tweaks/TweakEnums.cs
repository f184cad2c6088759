/*
 * Enums that describe a tweak: its risk tier, its category, and the outcome of an attempt to apply
 * or revert it.
 */
using Microsoft.Win32;
using VelneLix.Core.Backup;
using VelneLix.Core.Sys;

namespace VelneLix.Core.Tweaks;

public enum TweakRisk { Safe, Moderate, Advanced }

public enum TweakCategory { Gpu, Cpu, Network, Input, Windows }

public enum TweakOutcome
{
    Applied,
    AlreadyApplied,
    Reverted,
    Skipped,        // does not apply to this machine
    NeedsAdmin,
    Unsupported,
    Failed,
}
