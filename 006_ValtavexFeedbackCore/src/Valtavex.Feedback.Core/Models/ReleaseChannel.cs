/*
 * Release track of the app; Beta is zero, the default value.
 */
namespace Valtavex.Feedback.Core.Models;

public enum ReleaseChannel
{
    Beta,
    Stable
}
