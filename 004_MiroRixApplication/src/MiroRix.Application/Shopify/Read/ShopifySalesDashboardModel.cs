// Read-only Sales-dashboard datasets: product/collection sales views and
// the advanced commercial metrics.

using System;
using System.Collections.Generic;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Product sales analytics: best sellers, products without sales and
/// collection sales. The flags say when the covered range is partial or
/// when line items, product matches or collection membership are incomplete.
/// </summary>
public record ShopifyProductSalesMetrics(
    IReadOnlyList<ShopifyProductSalesRow> BestSellers,
    IReadOnlyList<ShopifyProductSalesRow> WithoutSales,
    IReadOnlyList<ShopifyCollectionSalesRow> Collections,
    DateOnly CoveredFrom,
    DateOnly Through,
    bool IsPartial,
    bool HasIncompleteLineItems,
    bool HasUnmatchedProducts,
    bool HasIncompleteCollectionMembership);

/// <summary>
/// Monthly, weekday and hourly sales summaries for the covered range,
/// alongside the range that was requested.
/// </summary>
public record ShopifyAdvancedCommercialMetrics(
    IReadOnlyList<ShopifyMonthlySummary> Monthly,
    IReadOnlyList<ShopifyTimeBucket> Weekdays,
    IReadOnlyList<ShopifyTimeBucket> Hours,
    DateOnly CoveredFrom,
    DateOnly RequestedFrom,
    DateOnly Through,
    bool IsPartial);

/// <summary>
/// One product pair with order and unit counts for the pair. Both titles are nullable, so display
/// code must handle a pair whose ids are known but whose titles are missing.
/// </summary>
public record ShopifyProductBundleRow(
    string ProductAId,
    string? ProductATitle,
    string ProductBId,
    string? ProductBTitle,
    int OrdersTogether,
    int UnitsTogether);

/// <summary>
/// Product pairs for the covered range, with the same partial-range flag as the other datasets.
/// HasData is a separate flag, so callers should check it rather than treating an empty Bundles
/// list as meaning no data.
/// </summary>
public record ShopifyProductBundleMetrics(
    bool HasData,
    IReadOnlyList<ShopifyProductBundleRow> Bundles,
    DateOnly CoveredFrom,
    DateOnly Through,
    bool IsPartial,
    bool HasIncompleteOrders);
