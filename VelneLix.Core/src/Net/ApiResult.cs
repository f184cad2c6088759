namespace VelneLix.Core.Net;

/// <summary>What the licence server answered: a signed token and its expiry when Ok, else an error code
/// ("offline" when it could not be reached).</summary>
public sealed record ApiResult(bool Ok, string? Token, long Exp, string? Error);
