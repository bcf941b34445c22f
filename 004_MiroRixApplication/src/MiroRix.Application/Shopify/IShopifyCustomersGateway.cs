/*
 * Reads Shopify customers one page at a time through a nullable cursor with an optional search,
 * and pages through one customer's details the same way.
 */
namespace MiroRix.Application.Shopify;

public interface IShopifyCustomersGateway
{
    Task<ShopifyCustomersPage> CustomersAsync(ShopifySession session, string? cursor, string? search, CancellationToken ct);
    Task<ShopifyCustomerDetailsPage> CustomerDetailsAsync(ShopifySession session, string customerId, string? cursor, CancellationToken ct);
}
