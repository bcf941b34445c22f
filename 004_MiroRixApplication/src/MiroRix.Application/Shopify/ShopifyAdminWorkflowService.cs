/*
 * Immutable records that carry Shopify order data: one order's details with its line items and
 * fulfillments, the result of a tracking update, and a cursor-based page of orders with status
 * counts.
 */
namespace MiroRix.Application.Shopify;

/// <summary>
/// Totals and timestamps are held as strings, and LineItemsHasMore signals that LineItems is not
/// the full list.
/// </summary>
public record ShopifyOrderDetails(
    string Id,
    string Name,
    string Email,
    string Phone,
    string Note,
    string Tags,
    string ProcessedAt,
    string CancelledAt,
    string FinancialStatus,
    string FulfillmentStatus,
    string Subtotal,
    string Shipping,
    string Tax,
    string Total,
    string ShippingAddress,
    string BillingAddress,
    List<ShopifyOrderLineItem> LineItems,
    bool LineItemsHasMore,
    List<ShopifyOrderFulfillment> Fulfillments,
    bool CustomerDataRestricted = false,
    string CustomerName = "");

public record ShopifyTrackingUpdateResult(
    bool InvoiceSent,
    string? InvoiceError = null);

/// <summary>
/// EndCursor may be null, and every count plus RetryAfterMs defaults to zero when not supplied.
/// </summary>
public record ShopifyOrdersPage(
    List<ShopifyOrder> Orders,
    bool HasNextPage,
    string? EndCursor,
    int RetryAfterMs = 0,
    int UnprocessedCount = 0,
    int TotalCount = 0,
    int ToPrepareCount = 0,
    int ToShipCount = 0,
    int FulfilledCount = 0,
    int CancelledCount = 0);
