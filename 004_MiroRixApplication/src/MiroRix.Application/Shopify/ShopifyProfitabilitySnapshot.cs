/*
 * Groups a shop's currency, cost profiles keyed by variant string and captured history points.
 */
namespace MiroRix.Application.Shopify;

using System.Collections.Generic;

public sealed record ShopifyProfitabilitySnapshot(string ShopDomain, string CurrencyCode, Dictionary<string, ShopifyVariantCostProfile> VariantCosts)
{
    /// <summary>
    /// Defaults to an empty list when no object initializer sets it.
    /// </summary>
    public List<ShopifyProfitabilityHistoryPoint> History { get; init; } = [];
}
