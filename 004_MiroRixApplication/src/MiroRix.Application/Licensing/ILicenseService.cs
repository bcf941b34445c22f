/*
 * Defines two async contracts: a license service exposing current state and a device id alongside
 * activation, trial, recovery, billing-portal and deactivation calls, and a store persisting one
 * token string.
 */
namespace MiroRix.Application.Licensing;

public interface ILicenseService
{
    LicenseState Current { get; }
    string DeviceId { get; }
    Task InitializeAsync(CancellationToken ct = default);
    Task<ActivateResult> ActivateAsync(string email, string licenseKey, CancellationToken ct = default);
    Task<TrialResult> StartTrialAsync(string email, CancellationToken ct = default);
    Task<ActivateResult> RecoverAsync(string email, CancellationToken ct = default);
    Task<BillingPortalResult> ManageSubscriptionAsync(CancellationToken ct = default);
    Task DeactivateAsync(CancellationToken ct = default);
}

public interface ILicenseStore
{
    /// <summary>
    /// The nullable return lets the store report that no token is present.
    /// </summary>
    Task<string?> LoadTokenAsync();
    Task SaveTokenAsync(string token);
    Task ClearAsync();
}
