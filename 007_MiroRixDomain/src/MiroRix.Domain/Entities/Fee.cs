/*
 * Entity with no fields of its own beyond BaseEntity's Id and timestamps.
 */
namespace MiroRix.Domain.Entities;

public class Fee : BaseEntity
{
}
