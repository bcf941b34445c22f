/*
 * Stored competitor listing: an Etsy listing id, plus an optional title, price and URL.
 */
namespace MiroRix.Domain.Entities;

public class CompetitorListing : BaseEntity
{
    public int CompetitorId { get; set; }
    public long EtsyListingId { get; set; }
    public string? Title { get; set; }
    public decimal? Price { get; set; }
    public string? Url { get; set; }
}
