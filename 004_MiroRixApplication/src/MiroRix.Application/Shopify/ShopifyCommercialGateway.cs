/*
 * Declares the records returned when reading a shop's commercial data, namely orders with optional
 * product line items, and the gateway contract that produces them. DiscountsAsync has a default
 * body that returns a faulted task, so a gateway that doesn't override it still compiles but fails
 * with NotSupportedException when the result is awaited.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRix.Application.Shopify;

public record ShopifyCommercialLineItem(
    string ProductId,
    string Title,
    int CurrentQuantity,
    decimal DiscountedUnitPrice,
    string CurrencyCode);

/// <summary>
/// Line items and their incompleteness flag are optional, defaulting to null and false, so an order
/// can be built without product detail.
/// </summary>
public record ShopifyCommercialOrder(
    string Id,
    DateTimeOffset CreatedAt,
    decimal CurrentTotal,
    string CurrencyCode,
    int CurrentUnits,
    bool IsTest,
    bool IsCancelled,
    IReadOnlyList<ShopifyCommercialLineItem>? LineItems = null,
    bool LineItemsIncomplete = false);

public record ShopifyCommercialSnapshot(
    string ShopDomain,
    string CurrencyCode,
    string TimeZone,
    DateOnly CoveredFrom,
    DateTimeOffset RetrievedAt,
    bool HasAllOrdersAccess,
    IReadOnlyList<ShopifyCommercialOrder> Orders,
    bool HasProductLineItems = false,
    DateTimeOffset? ProductLineItemsRetrievedAt = null);

public interface IShopifyCommercialGateway
{
    /// <summary>
    /// Product line items are opt-in: callers that omit the flag ask for orders only.
    /// </summary>
    Task<ShopifyCommercialSnapshot> CommercialSnapshotAsync(ShopifySession session, CancellationToken ct, bool includeProductLineItems = false);

    /// <summary>Lit une page des promotions (codes et automatiques) de la boutique — lecture seule.</summary>
    Task<ShopifyDiscountsPage> DiscountsAsync(ShopifySession session, string? cursor, CancellationToken ct) =>
        Task.FromException<ShopifyDiscountsPage>(new NotSupportedException("La lecture des promotions n’est pas disponible sur cette passerelle."));
}
