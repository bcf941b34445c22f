/*
 * Builds the optional OAuth scopes to request on reauthorization, merged with those the current
 * session already holds, so asking again keeps earlier grants.
 */
namespace MiroRix.Application.Shopify;

/// <summary>
/// Each flag is one optional permission group; the last four default to false so callers can omit
/// them.
/// </summary>
public readonly record struct ShopifyOptionalOAuthScopes(
    bool OrdersWrite,
    bool Inventory,
    bool FilesRead,
    bool FilesWrite,
    bool Reports,
    bool Content,
    bool InventoryWrite = false,
    bool ContentWrite = false,
    bool DiscountsRead = false,
    bool CustomersRead = false)
{
    /// <summary>
    /// With no session, returns requested unchanged; otherwise each flag is requested OR granted,
    /// so requested Inventory false with read_inventory and read_locations granted gives true, and
    /// OrdersWrite also stays set when only fulfillment writing was granted.
    /// </summary>
    public static ShopifyOptionalOAuthScopes PreserveGranted(ShopifySession? session, ShopifyOptionalOAuthScopes requested)
        => session is null
            ? requested
            : new(
                OrdersWrite: requested.OrdersWrite || session.CanWriteOrders || session.CanWriteFulfillments,
                Inventory: requested.Inventory || session.CanReadInventory,
                FilesRead: requested.FilesRead || session.CanReadFiles,
                FilesWrite: requested.FilesWrite || session.CanWriteFiles,
                Reports: requested.Reports || session.CanReadReports,
                Content: requested.Content || session.CanReadContent,
                InventoryWrite: requested.InventoryWrite || session.CanWriteInventory,
                ContentWrite: requested.ContentWrite || session.CanWriteContent,
                DiscountsRead: requested.DiscountsRead || session.CanReadDiscounts,
                CustomersRead: requested.CustomersRead || session.CanReadCustomers);
}
