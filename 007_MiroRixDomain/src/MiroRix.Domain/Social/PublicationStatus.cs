/*
 * Overall lifecycle state of a social publication, including partial and failed outcomes.
 */
namespace MiroRix.Domain.Social;

public enum PublicationStatus
{
    Draft,
    Scheduled,
    Publishing,
    Published,
    PartiallyPublished,
    Failed,
    Cancelled,
    NeedsAttention
}
