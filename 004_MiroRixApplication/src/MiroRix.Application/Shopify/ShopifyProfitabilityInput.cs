/*
 * Two immutable records group a variant's price, its tax flags and its per-unit cost figures, with
 * the cost profile nested inside the input record.
 */
namespace MiroRix.Application.Shopify;

/// <summary>
/// Each cost field is nullable, so a missing figure stays distinct from zero.
/// </summary>
public sealed record ShopifyVariantCostProfile(
    string VariantId,
    decimal? MaterialCost,
    decimal? LaborMinutes,
    decimal? HourlyLaborRate,
    decimal? CustomizationCost,
    decimal? PackagingCost,
    decimal? PaymentFeePercent,
    decimal? PaymentFeeFixed,
    decimal? ShippingIncome,
    decimal? ShippingCost,
    decimal? AttributedAdvertising,
    decimal? OtherVariableCosts,
    decimal? TaxRate,
    DateTimeOffset UpdatedAt,
    string? CurrencyCode);

/// <summary>
/// Callers may omit FixedCostsPerPeriod and TargetMarginRate, and both then default to null.
/// </summary>
public sealed record ShopifyProfitabilityInput(
    decimal? Price,
    bool? PriceIncludesTax,
    bool? IsTaxable,
    ShopifyVariantCostProfile Costs,
    decimal? FixedCostsPerPeriod = null,
    decimal? TargetMarginRate = null);
