namespace VelneLix.Core.Licensing;

/// <summary>What the user is entitled to right now. Everything but <see cref="Locked"/> counts
/// as unlocked.</summary>
public sealed record LicenseStatus(LicenseKind Kind, DateTimeOffset? ExpiresAt, string? Key, bool TrialUsed)
{
    public static readonly LicenseStatus Locked = new(LicenseKind.None, null, null, false);

    /// <summary>
    /// Trial counts as unlocked too; only LicenseKind.None is locked, and an expired trial's
    /// TrialLeft goes negative.
    /// </summary>
    public bool Unlocked => Kind != LicenseKind.None;

    /// <summary>Time left on a trial; null if not on a trial.</summary>
    public TimeSpan? TrialLeft => Kind == LicenseKind.Trial && ExpiresAt is { } e
        ? e - DateTimeOffset.UtcNow : null;

    /// <summary>Masked key for display (XXXXXXXX-•••••-•••••-XXXXX).</summary>
    public string? MaskedKey => Key is { Length: 26 } k
        ? $"{k[..8]}-•••••-•••••-{k[21..]}" : Key;
}
