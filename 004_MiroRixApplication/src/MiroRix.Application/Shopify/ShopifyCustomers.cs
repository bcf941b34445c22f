/*
 * Immutable records for a customer list and for one customer's details with their orders; each
 * page type carries HasNextPage and EndCursor for paging.
 */
using System.Collections.Generic;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Money amounts and timestamps stay strings, so these records do no parsing or currency
/// conversion.
/// </summary>
public sealed record ShopifyCustomer(
    string Id,
    string DisplayName,
    string Email,
    int NumberOfOrders,
    string AmountSpent,
    string CurrencyCode,
    string CreatedAt);

/// <summary>
/// CustomerDataRestricted is false when a caller omits it.
/// </summary>
public sealed record ShopifyCustomersPage(
    List<ShopifyCustomer> Customers,
    bool HasNextPage,
    string EndCursor,
    bool CustomerDataRestricted = false);

public sealed record ShopifyCustomerOrder(
    string Id,
    string Name,
    string CreatedAt,
    string CancelledAt,
    string FinancialStatus,
    string FulfillmentStatus,
    string Amount,
    string CurrencyCode);

public sealed record ShopifyCustomerDetailsPage(
    ShopifyCustomer Customer,
    List<ShopifyCustomerOrder> Orders,
    bool HasNextPage,
    string EndCursor,
    bool CustomerDataRestricted = false);
