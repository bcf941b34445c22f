/*
 * Declares immutable positional records for Shopify sales figures: period metrics with daily
 * totals, monthly summaries, keyed time buckets, and product and collection sales rows. They hold
 * data only and compare by value.
 */
namespace MiroRix.Application.Shopify;

public record ShopifyCommercialMetrics(
    decimal Total,
    int OrderCount,
    int Units,
    decimal? AverageOrderValue,
    decimal? ChangePercent,
    DateOnly RequestedFrom,
    DateOnly CoveredFrom,
    DateOnly Through,
    bool IsPartial,
    IReadOnlyList<ShopifyDailyTotal> DailyTotals);

public record ShopifyMonthlySummary(
    DateOnly Month,
    decimal Total,
    int OrderCount,
    bool IsPartial);

public record ShopifyTimeBucket(
    int Key,
    decimal Total,
    int OrderCount);

/// <summary>
/// ImageUrl is optional and defaults to null, so a row can be built without an image argument.
/// </summary>
public record ShopifyProductSalesRow(
    string ProductId,
    string Title,
    int Units,
    decimal EstimatedLineSales,
    int Orders,
    string? ImageUrl = null);

public record ShopifyCollectionSalesRow(
    string CollectionId,
    string Title,
    int Units,
    decimal EstimatedLineSales,
    int Orders);
