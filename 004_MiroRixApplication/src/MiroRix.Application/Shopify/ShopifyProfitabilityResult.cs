/*
 * Carries computed profitability figures, a completeness flag with optional MissingCost text, the
 * currency and the costs' update time.
 */
namespace MiroRix.Application.Shopify;

using System;

public sealed record ShopifyProfitabilityResult(bool IsComplete, string? MissingCost, decimal? ReferenceRevenue, decimal? CollectedTax, decimal? VariableCosts, decimal? ContributionMargin, decimal? MarkupRate, decimal? BreakEvenUnits, decimal? TargetPrice, string CurrencyCode, DateTimeOffset CostsUpdatedAt);
