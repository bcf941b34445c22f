using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MiroRix.Infrastructure.Licensing;

/// <summary>
/// Vérification hors-ligne des jetons de licence émis par le serveur.
/// Jeton : base64url(charge JSON UTF-8) + "." + base64url(signature Ed25519 des octets de la charge),
/// sans padding. La charge doit porter le code produit de l'application (ou un code historique accepté).
/// </summary>
public sealed class LicenseTokenVerifier
{
    private readonly Ed25519PublicKeyParameters _publicKey;
    private readonly string[] _productCodes;

    public LicenseTokenVerifier(string publicKeyBase64, string productCode, string[] legacyProductCodes)
    {
        _publicKey = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyBase64));
        _productCodes = [productCode, .. legacyProductCodes];
    }

    /// <summary>Charge du jeton si sa signature et son code produit sont valides, sinon null.</summary>
    public LicenseTokenPayload? Verify(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            var payload = Base64Url.DecodeFromChars(parts[0]);
            var signature = Base64Url.DecodeFromChars(parts[1]);

            var signer = new Ed25519Signer();
            signer.Init(false, _publicKey);
            signer.BlockUpdate(payload, 0, payload.Length);
            if (!signer.VerifySignature(signature)) return null;

            var p = JsonSerializer.Deserialize<LicenseTokenPayload>(payload);
            return p is not null && _productCodes.Contains(p.ProductCode, StringComparer.OrdinalIgnoreCase) ? p : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>Charge signée d'un jeton de licence.</summary>
public sealed record LicenseTokenPayload(
    [property: JsonPropertyName("product_code")] string? ProductCode,
    [property: JsonPropertyName("device_hash")] string? DeviceHash,
    [property: JsonPropertyName("license_type")] string? LicenseType,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("max_devices")] int? MaxDevices,
    [property: JsonPropertyName("entitlements")] string[]? Entitlements,
    [property: JsonPropertyName("plan")] string? Plan);
