/*
 * Shop tied to an Etsy shop id and name; new shops start active.
 */
namespace MiroRix.Domain.Entities;

public class Shop : BaseEntity
{
    public long EtsyShopId { get; set; }
    public string ShopName { get; set; } = string.Empty;
    public string? Currency { get; set; }
    public bool IsActive { get; set; } = true;
}
