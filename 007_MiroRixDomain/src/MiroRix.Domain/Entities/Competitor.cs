/*
 * A tracked competitor shop tied to a ShopId; its Etsy shop id and public listing count are
 * optional and may be null.
 */
namespace MiroRix.Domain.Entities;

public class Competitor : BaseEntity
{
    public int ShopId { get; set; }
    public string CompetitorShopName { get; set; } = string.Empty;
    public long? EtsyCompetitorShopId { get; set; }
    public int? PublicListingsCount { get; set; }
}
