/*
 * One tag value attached to a listing through ListingId.
 */
namespace MiroRix.Domain.Entities;

public class ListingTag : BaseEntity
{
    public int ListingId { get; set; }
    public string Value { get; set; } = string.Empty;
}
