/*
 * Synced inventory row giving the quantity and price for one Sku of a listing.
 */
namespace MiroRix.Domain.Entities;

public class ListingInventory : SyncedEntity
{
    public int ListingId { get; set; }
    public int Sku { get; set; }
    public int Quantity { get; set; }
    public decimal Price { get; set; }
}
