/*
 * Computes unit profitability for a variant from its cost profile, price and tax settings.
 * KnownVariableCosts sums whichever costs are present, giving a floor even when data is
 * incomplete. Calculate first throws on malformed values, then returns an incomplete result naming
 * the first missing input in a fixed order, and otherwise derives tax, revenue, margin, markup,
 * break-even units and a target price.
 */
namespace MiroRix.Application.Shopify;

public static class ShopifyProfitabilityCalculator
{
    /// <summary>
    /// Returns null only when no component is known, otherwise the sum of the known parts. Labor
    /// counts only with both minutes and rate. No validation happens here, so negative inputs are
    /// summed as given.
    /// </summary>
    public static decimal? KnownVariableCosts(ShopifyVariantCostProfile costs, decimal? price)
    {
        ArgumentNullException.ThrowIfNull(costs);
        decimal total = 0;
        var hasKnownCost = false;
        void Add(decimal? value)
        {
            if (!value.HasValue)
                return;
            total += value.Value;
            hasKnownCost = true;
        }
        Add(costs.MaterialCost);
        if (costs.LaborMinutes is { } minutes && costs.HourlyLaborRate is { } rate) Add(minutes * rate / 60m);
        Add(costs.CustomizationCost);
        Add(costs.PackagingCost);
        Add(costs.PaymentFeeFixed);
        Add(costs.ShippingCost);
        Add(costs.AttributedAdvertising);
        Add(costs.OtherVariableCosts);
        // The percentage fee applies to price plus shipping income, with missing shipping income
        // treated as 0, e.g. (50 + 5) × 2% = 1.10.
        if (costs.PaymentFeePercent is { } paymentRate && price is { } paidPrice && paidPrice >= 0)
            Add((paidPrice + (costs.ShippingIncome ?? 0m)) * paymentRate / 100m);
        return hasKnownCost ? total : null;
    }

    public static ShopifyProfitabilityResult Calculate(ShopifyProfitabilityInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var costs = input.Costs ?? throw new ArgumentNullException(nameof(input.Costs));
        // For example " eur " becomes "EUR". A missing or blank code gives an incomplete result,
        // while a malformed one throws below.
        var currency = costs.CurrencyCode?.Trim().ToUpperInvariant() ?? "";
        ShopifyProfitabilityResult Incomplete(string missing) =>
            new(false, missing, null, null, null, null, null, null, null, currency, costs.UpdatedAt);
        if (currency.Length == 0)
            return Incomplete("devise de la boutique");
        if (currency.Length != 3 || !currency.All(char.IsAsciiLetter))
            throw new ArgumentException("Le code devise doit contenir trois lettres ISO 4217.", nameof(input));
        // Rates are validated before any completeness check, so an out-of-range rate throws even
        // if other inputs are missing.
        ValidateRate(costs.PaymentFeePercent, nameof(costs.PaymentFeePercent));
        ValidateRate(costs.TaxRate, nameof(costs.TaxRate));
        ValidateRate(input.TargetMarginRate, nameof(input.TargetMarginRate));
        if (input.PriceIncludesTax is null || input.IsTaxable is null)
            return Incomplete(input.PriceIncludesTax is null ? "réglage de prix TTC/HT de la boutique" : "statut TVA du produit");
        // Comparisons with null are false, so null fields pass here and are reported as missing
        // below.
        if (costs.LaborMinutes < 0m || costs.HourlyLaborRate < 0m || costs.MaterialCost < 0m || costs.CustomizationCost < 0m
            || costs.PackagingCost < 0m || costs.PaymentFeeFixed < 0m || costs.ShippingIncome < 0m || costs.ShippingCost < 0m
            || costs.AttributedAdvertising < 0m || costs.OtherVariableCosts < 0m || input.Price < 0m || input.FixedCostsPerPeriod < 0m)
            throw new ArgumentOutOfRangeException(nameof(input), "Les coûts, le prix et les quantités ne peuvent pas être négatifs.");
        // Only the first missing input in this order is reported.
        if (costs.MaterialCost is null) return Incomplete("matière");
        if (costs.LaborMinutes is null || costs.HourlyLaborRate is null) return Incomplete("main-d'œuvre");
        if (costs.CustomizationCost is null) return Incomplete("personnalisation");
        if (costs.PackagingCost is null) return Incomplete("emballage");
        if (costs.PaymentFeePercent is null || costs.PaymentFeeFixed is null) return Incomplete("frais de paiement");
        if (costs.ShippingIncome is null || costs.ShippingCost is null) return Incomplete("livraison");
        if (costs.AttributedAdvertising is null) return Incomplete("publicité attribuée");
        if (costs.OtherVariableCosts is null) return Incomplete("autres coûts variables");
        if (input.Price is null) return Incomplete("prix Shopify");
        // A tax rate is required only for taxable products; otherwise rate is forced to 0 below.
        if (input.IsTaxable.Value && costs.TaxRate is null) return Incomplete("taux de TVA");

        var price = input.Price.Value;
        var rate = input.IsTaxable.Value ? costs.TaxRate.Value : 0m;
        // For an inclusive price, tax is extracted: 120 at 20% gives 20 and net 100. For an
        // exclusive price, tax is added on top: 100 at 20% gives 20 and net stays 100.
        var tax = input.PriceIncludesTax.Value ? price * rate / (100m + rate) : price * rate / 100m;
        var net = input.PriceIncludesTax.Value ? price - tax : price;
        var shippingIncome = costs.ShippingIncome.Value;
        var revenue = net + shippingIncome;
        // Payment fees use the gross price plus shipping income, while revenue uses the net price.
        var paymentBase = price + shippingIncome;
        var paymentFees = paymentBase * costs.PaymentFeePercent.Value / 100m + costs.PaymentFeeFixed.Value;
        var labor = costs.LaborMinutes.Value * costs.HourlyLaborRate.Value / 60m;
        var knownCostFloor = costs.MaterialCost.Value + labor + costs.CustomizationCost.Value + costs.PackagingCost.Value + paymentFees
            + costs.ShippingCost.Value + costs.AttributedAdvertising.Value + costs.OtherVariableCosts.Value;
        // Equal to the floor because every component is required by this point.
        var variableCosts = knownCostFloor;
        var margin = revenue - variableCosts;
        // Margin as a share of revenue, e.g. revenue 100 and costs 60 gives 40; null when revenue
        // is 0.
        var markupRate = revenue > 0m ? margin / revenue * 100m : (decimal?)null;
        // Rounds up, e.g. fixed costs 1000 and margin 30 give 33.33, so 34 units. Null without
        // fixed costs or with a margin of 0 or less.
        var breakEven = input.FixedCostsPerPeriod is { } fixedCosts && margin > 0m ? Math.Ceiling(fixedCosts / margin) : (decimal?)null;
        decimal? target = null;
        // Solves for the price P where margin equals targetRate% of revenue, with revenue =
        // taxFactor·P + shipping. Example: costs 40, no tax, fees or shipping, target 50% gives 40
        // / 0.5 = 80.
        if (input.TargetMarginRate is { } targetRate && targetRate < 100m)
        {
            var taxFactor = input.PriceIncludesTax.Value && input.IsTaxable.Value ? 100m / (100m + rate) : 1m;
            var paymentRate = costs.PaymentFeePercent.Value / 100m;
            // Removes only the percentage part of payment fees, which depends on P; the fixed fee
            // stays.
            var fixedExcludingPayment = knownCostFloor - paymentFees + costs.PaymentFeeFixed.Value;
            var desiredRetention = shippingIncome * (paymentRate + targetRate / 100m - 1m);
            var denominator = taxFactor * (1m - targetRate / 100m) - paymentRate;
            // With a denominator of 0 or less, no price reaches the target, so target stays null.
            // Negative solutions clamp to 0.
            if (denominator > 0m) target = Math.Max(0m, (fixedExcludingPayment + desiredRetention) / denominator);
        }
        return new ShopifyProfitabilityResult(true, null, revenue, tax, variableCosts, margin, markupRate, breakEven, target, currency, costs.UpdatedAt);
    }

    private static void ValidateRate(decimal? value, string name)
    {
        // Null passes; otherwise the allowed range is [0, 100).
        if (value is < 0m or >= 100m) throw new ArgumentOutOfRangeException(name, "Le taux doit être compris entre 0 et 100 exclus.");
    }
}
