/*
 * Entity carrying only the inherited Id and timestamps.
 */
namespace MiroRix.Domain.Entities;

public class Payment : BaseEntity
{
}
