using System.Security.Cryptography;

namespace VelneLix.Core.Licensing;

/// <summary>
/// None is 0, so an unset value means no licence.
/// </summary>
public enum LicenseKind { None = 0, Trial = 1, Full = 2 }

/// <summary>The app only ever VERIFIES. The private key lives on the server.</summary>
internal static class PublicKey
{
    public const string Base64 = "rjREjzrCjIg2ZPrmSs4nnZgZ3DQ84LHgzRs9/L4tKio=";
}
