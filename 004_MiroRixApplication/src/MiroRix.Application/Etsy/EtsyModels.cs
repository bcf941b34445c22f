using System;

namespace MiroRix.Application.Etsy;

public record EtsyOrderData(long RemoteId, long ShopId, string Status, decimal TotalAmount, string Currency,
    long? BuyerUserId, string? BuyerName, DateTimeOffset? UpdatedAt, List<EtsyOrderItemData> Items,
    bool? IsPaid = null, bool? IsCanceled = null, bool TransactionsComplete = true, DateTimeOffset? CreatedAt = null,
    string? ShippingName = null, string? ShippingAddress = null, string? ShippingPhone = null,
    string? BuyerEmail = null, string? TrackingCode = null, string? CarrierName = null,
    DateTimeOffset? ShippedAt = null, string? BuyerMessage = null, string? GiftMessage = null,
    bool? IsShipped = null);

public record EtsyOrderPage(int Count, List<EtsyOrderData> Results);
public record EtsyListingUpdate(string? Title, string? Description, List<string>? Tags, decimal Price, int Quantity, string? Sku = null);

/// Credentials for the EtsyBackend proxy; hides them from logs/ToString.
public sealed class EtsySession
{
    public string BackendUrl { get; init; } = "";
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    public string? Scopes { get; init; }
    public EtsyShopData? Shop { get; init; }

    public override string ToString() => "EtsySession [credentials hidden]";
}

public static class EtsySessionStoreExtensions
{
    /// Returns a session with a valid token, refreshing it through the proxy when expired and
    /// persisting the renewed pair. On offline failure the last session is returned unchanged so
    /// callers still work against cached data.
    public static async Task<EtsySession?> LoadValidAsync(this IEtsySessionStore store, IEtsyGateway gateway,
        CancellationToken ct = default)
    {
        var session = await store.LoadAsync();
        // Tokens expiring within one minute are refreshed early, so a token does not lapse
        // mid-call. Null sessions and sessions without a Shop are returned without a refresh
        // attempt.
        if (session?.Shop is null || session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            return session;
        try
        {
            session = await gateway.RefreshAsync(session, ct);
            // Saved only after the refresh succeeds, so a failed refresh never overwrites the
            // stored pair.
            await store.SaveAsync(session);
            return session;
        }
        catch
        {
            // Any exception is swallowed here, cancellation included, and the caller gets the
            // expired session.
            return session;
        }
    }
}
