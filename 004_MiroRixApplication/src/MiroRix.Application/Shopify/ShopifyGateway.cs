/*
 * Defines the Shopify OAuth handshake state and the gateway contract the application uses to reach
 * a shop. ShopifyAuthorization.Create validates the configuration, builds the authorize URL with a
 * random state, and keeps the shop, backend and scopes. Matches later checks the callback's shop
 * and state against that record, and MissingScopes compares the scopes asked for with those a
 * session was granted. IShopifyGateway then takes the authorization and code in ConnectAsync to
 * get a session, which every other call needs. Several of its members have default bodies, so an
 * implementation need only supply the core operations.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Status defaults to 0 when the caller supplies no status code.
/// </summary>
public sealed class ShopifyGatewayException(string message, int status = 0) : Exception(message)
{ public int Status { get; } = status; }

/// <summary>
/// RequestedScopes is nullable so that records built without scopes still work; MissingScopes
/// treats null as an empty list.
/// </summary>
public record ShopifyAuthorization(string ShopDomain, string BackendUrl, string State, Uri Url, DateTimeOffset CreatedAt, IReadOnlyList<string>? RequestedScopes = null)
{
    /// <summary>
    /// Throws ArgumentException before anything is generated if the client id or redirect URI is
    /// unusable, so no half-built authorization is returned.
    /// </summary>
    public static ShopifyAuthorization Create(string shop, string backend, ShopifyConfig config)
    {
        shop = ShopifyAddress.Shop(shop); var normalized = ShopifyAddress.Backend(backend);
        // The redirect must parse as an absolute https URI with no user-info part. For example, an
        // http redirect or a relative path is rejected here.
        if (string.IsNullOrWhiteSpace(config.ClientId) || !Uri.TryCreate(config.RedirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "https" || !string.IsNullOrEmpty(redirect.UserInfo))
            throw new ArgumentException("La connexion Shopify n’est pas configurée sur ce serveur.");
        // The 32 random bytes become 64 lowercase hex characters. They need no URL escaping, which
        // is why the state is put into the query below unescaped.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // The scopes are joined with commas and then escaped, so
        // ["read_products","write_products"] is sent as read_products%2Cwrite_products.
        var url = new Uri($"https://{shop}/admin/oauth/authorize?client_id={Uri.EscapeDataString(config.ClientId)}&scope={Uri.EscapeDataString(string.Join(',', config.Scopes))}&redirect_uri={Uri.EscapeDataString(config.RedirectUri)}&state={state}");
        return new(shop, normalized.AbsoluteUri.TrimEnd('/'), state, url, DateTimeOffset.UtcNow, config.Scopes);
    }
    /// <summary>
    /// Returns each requested scope that the session's GrantedScopes does not contain, in requested
    /// order. It returns an empty array when nothing was requested.
    /// </summary>
    public IReadOnlyList<string> MissingScopes(ShopifySession session) => (RequestedScopes ?? []).Where(scope => !session.GrantedScopes.Contains(scope)).ToArray();
    /// <summary>
    /// All three conditions must hold: under ten minutes since CreatedAt, an exact match with the
    /// stored ShopDomain, and an equal state. FixedTimeEquals compares the UTF-8 bytes without
    /// stopping at the first difference, and it returns false when the lengths differ.
    /// </summary>
    public bool Matches(string shop, string state) => DateTimeOffset.UtcNow - CreatedAt < TimeSpan.FromMinutes(10) && ShopDomain == shop
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(State), Encoding.UTF8.GetBytes(state));
}

public interface IShopifyGateway
{
    /// <summary>
    /// This is the only ConfigAsync overload without a default body. Each longer overload below
    /// drops its last flag and calls the overload one flag shorter.
    /// </summary>
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, CancellationToken ct);
    /// <summary>
    /// A call to the longest overload steps down one flag at a time until it reaches the longest
    /// overload the implementation overrides. Flags beyond that point are ignored. For example, an
    /// implementation that overrides only the base overload receives just write and orders.
    /// </summary>
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, CancellationToken ct) => ConfigAsync(backend, write, orders, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, bool contentWrite, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, inventoryWrite, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, bool contentWrite, bool discounts, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, inventoryWrite, contentWrite, ct);
    Task<ShopifyConfig> ConfigAsync(string backend, bool write, bool orders, bool inventory, bool files, bool filesWrite, bool reports, bool content, bool inventoryWrite, bool contentWrite, bool discounts, bool customers, CancellationToken ct) => ConfigAsync(backend, write, orders, inventory, files, filesWrite, reports, content, inventoryWrite, contentWrite, discounts, ct);
    /// <summary>
    /// Takes the authorization made by Create, after the caller has checked Matches, together with
    /// the returned code, and yields the session that all later calls take.
    /// </summary>
    Task<ShopifySession> ConnectAsync(ShopifyAuthorization authorization, string code, CancellationToken ct);
    Task<ShopifySession> RefreshAsync(ShopifySession session, CancellationToken ct);
    Task<ShopifyShop> ShopAsync(ShopifySession session, CancellationToken ct);
    Task<ShopifyPage> ProductsAsync(ShopifySession session, string? cursor, CancellationToken ct);
    Task<ShopifyOrdersPage> OrdersAsync(ShopifySession session, string? cursor, CancellationToken ct);
    Task<ShopifyOrderCounts> OrderCountsAsync(ShopifySession session, CancellationToken ct);
    Task<ShopifyOrderDetails> OrderDetailsAsync(ShopifySession session, string orderId, CancellationToken ct);
    Task MarkOrderPreparedAsync(ShopifySession session, string orderId, CancellationToken ct);
    Task<ShopifyTrackingUpdateResult> CreateOrderFulfillmentAsync(ShopifySession session, string orderId, string? company, string? number, string? url, bool notifyCustomer, bool sendInvoice, CancellationToken ct);
    Task<ShopifyTrackingUpdateResult> UpdateOrderTrackingAsync(ShopifySession session, string orderId, string fulfillmentId, string? company, string? number, string? url, bool notifyCustomer, bool sendInvoice, CancellationToken ct);
    Task<ShopifyMediaPage> ProductMediaAsync(ShopifySession session, string productId, string? cursor, CancellationToken ct);
    Task<ShopifyProductCollectionsPage> ProductCollectionsAsync(ShopifySession session, string productId, string? cursor, CancellationToken ct);
    Task UploadProductMediaAsync(ShopifySession session, string productId, string filename, string mimeType, byte[] data, string alt, CancellationToken ct);
    Task UpdateProductMediaAltAsync(ShopifySession session, string productId, string mediaId, string alt, CancellationToken ct);
    Task DeleteProductMediaAsync(ShopifySession session, string productId, string mediaId, CancellationToken ct);
    Task<ShopifyProduct> UpdateAsync(ShopifySession session, ShopifyDraft draft, CancellationToken ct);
    Task<ShopifyProduct> CreateProductAsync(ShopifySession session, ShopifyProductCreateDraft draft, CancellationToken ct);
    Task<ShopifyProduct> DuplicateProductAsync(ShopifySession session, string productId, string? newTitle, CancellationToken ct);
    Task DeleteProductAsync(ShopifySession session, string productId, CancellationToken ct);
    Task<ShopifyCollectionsPage> CollectionsAsync(ShopifySession session, string? cursor, CancellationToken ct);
    Task<ShopifyCollectionDetail> CollectionAsync(ShopifySession session, string collectionId, string? productsCursor, CancellationToken ct);
    Task<ShopifyCollectionDetail> UpdateCollectionAsync(ShopifySession session, ShopifyCollectionDraft draft, CancellationToken ct);
    Task<string> UploadCollectionImageAsync(ShopifySession session, string filename, string mimeType, byte[] data, CancellationToken ct);
    Task AddProductToCollectionAsync(ShopifySession session, string collectionId, string productId, CancellationToken ct);
    Task RemoveProductFromCollectionAsync(ShopifySession session, string collectionId, string productId, CancellationToken ct);
    /// <summary>
    /// By default this is the same as AddProductToCollectionAsync. An implementation can override
    /// it when manual collections need different handling.
    /// </summary>
    Task AddProductToManualCollectionAsync(ShopifySession session, string collectionId, string productId, CancellationToken ct) => AddProductToCollectionAsync(session, collectionId, productId, ct);
    /// <summary>
    /// Dispatches on add, either to the manual-add method (so an override of it is used) or to the
    /// general remove method.
    /// </summary>
    Task ChangeProductManualCollectionMembershipAsync(ShopifySession session, string collectionId, string productId, bool add, CancellationToken ct)
    {
        if (add) return AddProductToManualCollectionAsync(session, collectionId, productId, ct); else return RemoveProductFromCollectionAsync(session, collectionId, productId, ct);
    }
    Task<ShopifyCollectionSummary> CreateCollectionAsync(ShopifySession session, string title, CancellationToken ct);
    Task DeleteCollectionAsync(ShopifySession session, string collectionId, CancellationToken ct);
    /// <summary>
    /// Default bodies return a faulted task instead of throwing, so the NotSupportedException
    /// surfaces when the caller awaits the result. A gateway that does not override these reports
    /// the feature as unavailable.
    /// </summary>
    Task<ShopifyContentPage> ContentAsync(ShopifySession session, string resource, string? cursor, CancellationToken ct) => Task.FromException<ShopifyContentPage>(new NotSupportedException("La lecture des pages Shopify n’est pas disponible sur cette passerelle."));
    Task<ShopifyContentDetail> ContentDetailAsync(ShopifySession session, string id, string resource, CancellationToken ct) => Task.FromException<ShopifyContentDetail>(new NotSupportedException("La lecture détaillée du contenu Shopify n’est pas disponible."));
    Task UpdateContentAsync(ShopifySession session, ShopifyContentDraft draft, CancellationToken ct) => Task.FromException(new NotSupportedException("La publication de contenu Shopify n’est pas disponible."));
    Task DeleteContentAsync(ShopifySession session, string id, string resource, CancellationToken ct) => Task.FromException(new NotSupportedException("La suppression de contenu Shopify n’est pas disponible."));
    Task<ShopifyLiveViewSnapshot> LiveViewAsync(ShopifySession session, CancellationToken ct) => Task.FromException<ShopifyLiveViewSnapshot>(new NotSupportedException("La lecture des rapports de visites Shopify n’est pas disponible."));
    /// <summary>
    /// Like the content and report defaults above, the inventory read and adjustment fail as not
    /// supported unless an implementation overrides them.
    /// </summary>
    Task<ShopifyInventoryResult> InventoryAsync(ShopifySession session, IReadOnlyList<string> variantIds, CancellationToken ct) => Task.FromException<ShopifyInventoryResult>(new NotSupportedException("La lecture des stocks n’est pas disponible sur cette passerelle."));
    Task AdjustInventoryAsync(ShopifySession session, ShopifyInventoryAdjustmentBatch batch, CancellationToken ct) => Task.FromException(new NotSupportedException("La modification des stocks n’est pas disponible sur cette passerelle."));
}
