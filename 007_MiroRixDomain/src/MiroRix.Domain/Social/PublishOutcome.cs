/*
 * Result of one publish attempt; Unknown is zero and so the default.
 */
namespace MiroRix.Domain.Social;

public enum PublishOutcome
{
    Unknown,
    Success,
    TransientFailure,
    PermanentFailure
}
