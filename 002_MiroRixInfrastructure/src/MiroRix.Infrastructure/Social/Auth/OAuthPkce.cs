using System.Security.Cryptography;
using System.Text;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>Aides PKCE (RFC 7636) / état OAuth pour le client public.</summary>
public static class OAuthPkce
{
    /// <summary>Vérificateur aléatoire (base64url, sans padding).</summary>
    public static string CreateVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>Challenge S256 = base64url(SHA256(ASCII(verifier))).</summary>
    public static string Challenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Jeton d'état anti-CSRF.</summary>
    public static string CreateState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Strips '=' padding and swaps '+' and '/' for '-' and '_'. 32 random bytes give 43
    /// characters, and 16 give 22.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
