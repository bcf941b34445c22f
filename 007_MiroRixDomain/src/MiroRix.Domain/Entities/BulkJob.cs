/*
 * Entity that holds only the Id and timestamps inherited from BaseEntity.
 */
namespace MiroRix.Domain.Entities;

public class BulkJob : BaseEntity
{
}
