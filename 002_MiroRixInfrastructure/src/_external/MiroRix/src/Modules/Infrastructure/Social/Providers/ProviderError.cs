using MiroRix.Domain.Social;
using System.Net;

namespace MiroRix.Infrastructure.Social.Providers;

/// <summary>
/// Maps a provider HTTP status into the canonical <see cref="PublishOutcome"/> + a canonical message
/// code. Every network publisher ends up with the same outcome semantics for the same failure class
/// regardless of which API it called — that is the whole point of a canonical normalization.
/// </summary>
public static class ProviderError
{
    /// <summary>
    /// 401/403 → <see cref="PublishOutcome.FailedPermanent"/>, 429 → <see cref="PublishOutcome.FailedRetryable"/>,
    /// other 5xx → <see cref="PublishOutcome.FailedRetryable"/>, other 4xx → <see cref="PublishOutcome.FailedPermanent"/>,
    /// 2xx → <see cref="PublishOutcome.Succeeded"/> with an empty code.
    /// </summary>
    public static (PublishOutcome Outcome, string Code) Classify(HttpStatusCode status)
    {
        var code = (int)status;
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return (PublishOutcome.FailedPermanent, "auth.invalid");
        if (status == HttpStatusCode.TooManyRequests)
            return (PublishOutcome.FailedRetryable, "http.rate-limited");
        if (code is >= 500)
            return (PublishOutcome.FailedRetryable, "http.server");
        if (code is >= 400)
            return (PublishOutcome.FailedPermanent, "http.bad-request");
        return (PublishOutcome.Succeeded, string.Empty); // 2xx
    }
}
