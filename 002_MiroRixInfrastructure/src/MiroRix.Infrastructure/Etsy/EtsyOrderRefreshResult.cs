namespace MiroRix.Infrastructure.Etsy;

/// <summary>
/// Outcome of checking one Etsy shop for new buyer orders, with an optional warning and its status code.
/// </summary>
public record EtsyOrderRefreshResult(
    long ShopId,
    EtsyOrderSyncResult? Changes,
    DateTimeOffset SyncedAt,
    string? Warning = null,
    int? WarningStatusCode = null);
