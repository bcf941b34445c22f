/*
 * Synced customer record with display name, order count and free-text private notes.
 */
namespace MiroRix.Domain.Entities;

public class Customer : SyncedEntity
{
    public string? DisplayName { get; set; }
    public int TotalOrders { get; set; }
    public string? PrivateNotes { get; set; }
}
