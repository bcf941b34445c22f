/*
 * One change event for a shop resource, identified by resource type and id, with a Processed flag
 * that starts false.
 */
namespace MiroRix.Domain.Entities;

public class SyncEvent : BaseEntity
{
    public int ShopId { get; set; }
    public string ResourceType { get; set; } = string.Empty;
    public long ResourceId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public bool Processed { get; set; }
}
