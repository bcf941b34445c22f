/*
 * One recorded change of a listing field: the field name, old and new values, and the change
 * source.
 */
namespace MiroRix.Domain.Entities;

public class ListingVersion : BaseEntity
{
    public int ListingId { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string ChangeSource { get; set; } = string.Empty;
}
