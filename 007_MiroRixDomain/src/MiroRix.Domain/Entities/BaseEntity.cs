/*
 * Shared base for entities: an integer Id plus UTC timestamps, both set when the object is
 * constructed.
 */
namespace MiroRix.Domain.Entities;

public abstract class BaseEntity
{
    public int Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
