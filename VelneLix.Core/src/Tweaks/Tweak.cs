using VelneLix.Core.Backup;

namespace VelneLix.Core.Tweaks;

/// <summary>
/// A tweak must be reversible and truthful about whether it is on.
/// </summary>
public abstract class Tweak
{
    /// <summary>
    /// Backups are keyed by Id and the default Revert restores by it, so renaming an Id loses
    /// access to existing backups.
    /// </summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required TweakCategory Category { get; init; }

    public TweakRisk Risk { get; init; }

    public bool NeedsReboot { get; init; }

    /// <summary>
    /// RegistryTweak returns false here when it has no targets.
    /// </summary>
    public virtual bool IsSupported => true;

    /// <summary>Whether the live system already has this tweak in effect.</summary>
    public abstract bool IsApplied();

    /// <summary>Apply it. Must back up first so <see cref="Revert"/> can undo it exactly.</summary>
    public abstract void Apply(BackupStore backup);

    /// <summary>Restore what we changed. Default: restore the recorded preimage.</summary>
    public virtual bool Revert(BackupStore backup) => backup.Restore(Id);

    /// <summary>
    /// Defaults to true, so a tweak needs elevation unless it says otherwise.
    /// </summary>
    public bool NeedsAdmin { get; init; } = true;

    public bool Recommended { get; init; } = true;
}
