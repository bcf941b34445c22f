using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;

namespace MiroRix.Application.Licensing;

/// <summary>
/// Read-model of the local license. A record - it is replaced as a whole,
/// nothing mutates it. <paramref name="Entitlements"/> is the
/// granted-feature set.
/// </summary>
public sealed record LicenseState(
    bool IsActive,
    bool IsTrial,
    string? Email,
    DateTimeOffset? ExpiresAt,
    int? MaxDevices,
    int? ActiveDevices,
    IReadOnlySet<string>? Entitlements = null,
    string? Plan = null,
    bool IsSubscription = false)
{
    /// <summary>
    /// Shared empty state: inactive, not a trial, every optional field null, so DaysLeft is null as
    /// well. Record equality compares by value, so any state built with these same arguments and
    /// null Entitlements equals None, not only this instance.
    /// </summary>
    public static LicenseState None { get; } = new(false, false, null, null, null, null);

    /// <summary>Days until expiry, never negative; null for non-expiring licences.</summary>
    public int? DaysLeft => ExpiresAt is not null
        ? Math.Max(0, (int)Math.Ceiling((ExpiresAt.Value - DateTimeOffset.UtcNow).TotalDays))
        : null;
}

/// <summary>An allow/deny for a feature, together with the edition and a
/// reason that can be shown to the user.</summary>
public sealed record EntitlementDecision(
    bool Allowed, string Feature, LicenseEdition Edition, string Reason);

/// <summary>Outcome of a license activation.</summary>
public sealed record ActivateResult(bool Success, string Message);

/// <summary>Outcome of requesting a trial.</summary>
public sealed record TrialResult(bool Success, string Message);

/// <summary>Outcome of opening the subscription portal.</summary>
public sealed record BillingPortalResult(bool Success, string? Url, string Message);
