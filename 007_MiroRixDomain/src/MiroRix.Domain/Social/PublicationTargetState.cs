/*
 * State of a publication on one target, including retry, reconnect and missed cases.
 */
namespace MiroRix.Domain.Social;

public enum PublicationTargetState
{
    Draft,
    Scheduled,
    Publishing,
    Published,
    Failed,
    RetryPending,
    NeedsReconnect,
    Cancelled,
    UnknownOutcome,
    Missed
}
