using System.Text.Json.Serialization;

namespace VelneLix.Core.Licensing;

/// <summary>
/// What an entitlement token asserts. Field names and the "trial"/"full" spellings are shared with the
/// panel's signer — they are a contract, so never rename without renaming both sides together.
/// </summary>
public sealed record TokenPayload(
    [property: JsonPropertyName("v")] int V,
    /// <summary>"trial" or "full".</summary>
    [property: JsonPropertyName("typ")]  string Type,
    /// <summary>The human key (ZL-…); null for trials, which have no key.</summary>
    [property: JsonPropertyName("key")]  string? Key,
    [property: JsonPropertyName("hwid")] string Hwid,
    [property: JsonPropertyName("iat")]  long IssuedAt,
    [property: JsonPropertyName("exp")]  long ExpiresAt)
{
    /// <summary>
    /// Ordinal exact match. Verify already rejects any typ other than the two lowercase spellings.
    /// </summary>
    public bool IsFull  => Type == "full";
    public bool IsTrial => Type == "trial";
}
