using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace VelneLix.Core.Licensing;

/// <summary>
/// Verifies the panel's signed entitlement tokens: {@code base64url(payload) . base64url(ed25519sig)}.
///
/// Signed with the panel's private key (kept server-side, never shipped); verified here with the public
/// key embedded in the build — so a cracked binary still can't mint valid tokens, and a copied token
/// still can't work on another machine because the payload pins the HWID.
/// </summary>
public static class LicenseToken
{
    /// <summary>
    /// The payload only if the signature checks out, else null. Deliberately does NOT check HWID or
    /// expiry here — callers do, and distinguish "invalid" from "valid but not ours/expired".
    /// </summary>
    public static TokenPayload? Verify(string? token, byte[] publicKey)
    {
        // Ed25519 public keys are 32 bytes. Any other length is rejected before the key is
        // constructed.
        if (string.IsNullOrWhiteSpace(token) || publicKey.Length != 32) return null;

        var dot = token.IndexOf('.');
        // Exactly one dot, and not at the start. "a.b" passes; ".b" and "a.b.c" fail. "a." fails
        // below because its signature has length 0.
        if (dot <= 0 || dot != token.LastIndexOf('.')) return null;

        try
        {
            var payload = Base64Url(token[..dot]);
            var sig     = Base64Url(token[(dot + 1)..]);
            // Ed25519 signatures are always 64 bytes.
            if (sig.Length != 64) return null;

            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            // The signature covers the decoded payload bytes, not the base64 text, so both sides
            // must sign the same JSON bytes.
            verifier.BlockUpdate(payload, 0, payload.Length);
            if (!verifier.VerifySignature(sig)) return null;

            // JSON is parsed only after the signature verifies.
            var p = JsonSerializer.Deserialize<TokenPayload>(Encoding.UTF8.GetString(payload));
            // Only payload version 1 is accepted. Other versions are treated like a bad signature.
            if (p is null || p.V != 1 || p.Type is not ("full" or "trial") || string.IsNullOrEmpty(p.Hwid))
                return null;
            return p;
        }
        catch { return null; }
    }

    /// <summary>True if the payload is this machine's and hasn't expired (1-day clock-skew slack on the issue time).</summary>
    public static bool IsUsable(TokenPayload p, string hwid, DateTimeOffset now) =>
        string.Equals(p.Hwid, hwid, StringComparison.Ordinal) &&
        now.ToUnixTimeSeconds() < p.ExpiresAt &&
        now.ToUnixTimeSeconds() > p.IssuedAt - 86_400;

    /// <summary>base64url (RFC 4648 §5), unpadded — the token alphabet on both sides.</summary>
    internal static byte[] Base64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4. Length 10 gets "==" and 12 gets none. Length 13 (13 % 4 == 1)
        // is not valid base64; FromBase64String throws and Verify returns null.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        return Convert.FromBase64String(b);
    }
}
