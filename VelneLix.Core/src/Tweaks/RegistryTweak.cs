using VelneLix.Core.Backup;
using VelneLix.Core.Sys;

namespace VelneLix.Core.Tweaks;

/// <summary>
/// A declarative tweak: a set of registry values it wants. Apply backs up each
/// value's preimage; IsApplied compares what is there. The target list may be
/// supplied lazily and is re-read on every call.
/// </summary>
public sealed class RegistryTweak : Tweak
{
    private readonly Func<IReadOnlyList<RegistryEdit>> _edits;

    public RegistryTweak(params RegistryEdit[] edits) => _edits = () => edits;

    public RegistryTweak(Func<IReadOnlyList<RegistryEdit>> edits) => _edits = edits;

    public IReadOnlyList<RegistryEdit> Edits
    {
        get
        {
            // A throwing target list is logged and treated as empty, which makes the tweak
            // unsupported instead of crashing.
            try { return _edits(); }
            catch (Exception ex) { Log.Warn(ex, "tweak {Id}: could not enumerate targets", Id); return Array.Empty<RegistryEdit>(); }
        }
    }

    /// <summary>
    /// Enumerates the targets again on every read.
    /// </summary>
    public override bool IsSupported => Edits.Count > 0;

    public override bool IsApplied()
    {
        var edits = Edits;
        // An empty list counts as not applied, and a value that cannot be read counts as a
        // mismatch.
        return edits.Count > 0 && edits.All(e =>
        {
            try { return RegistryOps.Matches(e); }
            catch { return false; }
        });
    }

    public override void Apply(BackupStore backup)
    {
        foreach (var e in Edits)
        {
            // The preimage is recorded before each write, so a failure partway through leaves
            // every changed value revertable.
            backup.RecordRegistry(Id, e.Hive, e.Path, e.Name);
            RegistryOps.Write(e.Hive, e.Path, e.Name, e.Kind, e.Value);
        }
    }
}
