/*
 * Records one variant's price, tax flags and costs as captured at one moment.
 */
namespace MiroRix.Application.Shopify;

using System;

public sealed record ShopifyProfitabilityHistoryPoint(string VariantId, DateTimeOffset CapturedAt, decimal? Price, bool? PriceIncludesTax, bool? IsTaxable, ShopifyVariantCostProfile Costs);
