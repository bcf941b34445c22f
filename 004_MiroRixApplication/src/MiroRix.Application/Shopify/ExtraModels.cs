/*
 * Declares two immutable records holding Shopify order data, mostly as strings: a fulfillment
 * whose company, number and URL may be null, and an order with its line items.
 */
using System.Collections.Generic;

namespace MiroRix.Application.Shopify;

public record ShopifyOrderFulfillment(
    string Id,
    string Status,
    string CreatedAt,
    string? Company,
    string? Number,
    string? Url
);

/// <summary>
/// The last seven parameters default to null, empty strings or false, so callers may omit them.
/// </summary>
public record ShopifyOrder(
    string Id,
    string Name,
    string CreatedAt,
    string FinancialStatus,
    string FulfillmentStatus,
    string TotalAmount,
    string CurrencyCode,
    List<ShopifyOrderLineItem> LineItems,
    bool LineItemsHasMore,
    string? CancelledAt = null,
    string CustomerName = "",
    string CustomerEmail = "",
    string CustomerPhone  = "",
    string ShippingAddress  = "",
    string Tags  = "",
    bool CustomerDataRestricted  = false
);
