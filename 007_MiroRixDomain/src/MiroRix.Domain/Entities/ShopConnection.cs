/*
 * Connection record for a shop, holding two encrypted token reference strings, an optional access
 * token expiry and a scopes string.
 */
namespace MiroRix.Domain.Entities;

public class ShopConnection : BaseEntity
{
    public int ShopId { get; set; }
    public string EncryptedAccessTokenRef { get; set; } = string.Empty;
    public string EncryptedRefreshTokenRef { get; set; } = string.Empty;
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public string Scopes { get; set; } = string.Empty;
}
