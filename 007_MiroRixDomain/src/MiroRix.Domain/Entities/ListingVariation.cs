/*
 * One variation property name and value pair belonging to a listing.
 */
namespace MiroRix.Domain.Entities;

public class ListingVariation : BaseEntity
{
    public int ListingId { get; set; }
    public string PropertyName { get; set; } = string.Empty;
    public string ValueName { get; set; } = string.Empty;
}
