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
    /// 401/403 → <see cref="PublishOutcome.PermanentFailure"/>, 429 → <see cref="PublishOutcome.TransientFailure"/>,
    /// other 5xx → <see cref="PublishOutcome.TransientFailure"/>, other 4xx → <see cref="PublishOutcome.PermanentFailure"/>,
    /// 2xx → <see cref="PublishOutcome.Success"/> with an empty code.
    /// </summary>
    public static (PublishOutcome Outcome, string Code) Classify(HttpStatusCode status)
    {
        // 401/403 and 429 are tested before the range checks. Otherwise an auth failure would read
        // as a generic bad request, and a rate limit would become permanent instead of transient.
        var code = (int)status;
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return (PublishOutcome.PermanentFailure, "auth.invalid");
        if (status == HttpStatusCode.TooManyRequests)
            return (PublishOutcome.TransientFailure, "http.rate-limited");
        if (code is >= 500)
            return (PublishOutcome.TransientFailure, "http.server");
        if (code is >= 400)
            return (PublishOutcome.PermanentFailure, "http.bad-request");
        // Anything below 400 lands here. ReadAsync only calls Classify after IsSuccessStatusCode
        // is false.
        return (PublishOutcome.Success, string.Empty); // 2xx
    }
}
