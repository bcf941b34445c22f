/*
 * Order line holding title, quantity, unit price, and variation and personalization text; its
 * ListingId may be null.
 */
namespace MiroRix.Domain.Entities;

public class OrderItem : BaseEntity
{
    public int OrderId { get; set; }
    public int? ListingId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public string VariationOptions { get; set; } = string.Empty;
    public string Personalization { get; set; } = string.Empty;
}
