/*
 * Lifecycle of a scheduled job, from Pending through Leased to Done, Failed or Cancelled.
 */
namespace MiroRix.Domain.Social;

public enum ScheduleJobState
{
    Pending,
    Leased,
    Done,
    Failed,
    Cancelled
}
