/*
 * Synced image of a listing, holding its URL and rank.
 */
namespace MiroRix.Domain.Entities;

public class ListingImage : SyncedEntity
{
    public int ListingId { get; set; }
    public string Url { get; set; } = string.Empty;
    public int Rank { get; set; }
}
