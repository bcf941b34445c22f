namespace MiroRix.Application.Workspace;

/// <summary>Result of a cost scenario, in EUR. <see cref="Margin"/> is a percentage of the revenue;
/// a price is null when no price can reach it (fees and margin take the whole sale).</summary>
public record CostResult(
    decimal Revenue, decimal Labor, decimal Production, decimal Fees, decimal Profit, decimal Margin,
    decimal? BreakEvenPrice, decimal? TargetPrice);

/// <summary>Price, sale and before/after calculations of the workspace tools.</summary>
public static class BusinessCalculations
{
    /// <summary>
    /// Revenue = discounted price + shipping charged. Percentage fees apply to the revenue, fixed and
    /// listing fees come on top, and VAT on fees applies to both. Break-even and target prices are the
    /// listing prices (before discount) at which the profit reaches 0 % or the target margin.
    /// </summary>
    public static CostResult Calculate(CostScenario s)
    {
        decimal[] amounts =
        [
            s.Price, s.DiscountPercent, s.ShippingCharged, s.Materials, s.Minutes, s.HourlyRate, s.Packaging,
            s.ShippingCost, s.OtherCosts, s.TransactionPercent, s.PaymentPercent, s.RegulatoryPercent,
            s.AdvertisingPercent, s.FixedFees, s.ListingFee, s.VatOnFeesPercent, s.TargetMarginPercent,
        ];
        if (amounts.Any(a => a < 0))
            throw new ArgumentException("Les montants, durées et taux ne peuvent pas être négatifs.");
        if (s.DiscountPercent >= 100)
            throw new ArgumentException("La remise doit rester inférieure à 100 %.");
        if (s.TargetMarginPercent >= 100)
            throw new ArgumentException("La marge visée doit rester inférieure à 100 %.");

        var vat = 1 + s.VatOnFeesPercent / 100;
        var feeRate = (s.TransactionPercent + s.PaymentPercent + s.RegulatoryPercent + s.AdvertisingPercent) / 100 * vat;
        var fixedFees = (s.FixedFees + s.ListingFee) * vat;
        var keptShare = 1 - s.DiscountPercent / 100;

        var revenue = s.Price * keptShare + s.ShippingCharged;
        var labor = s.Minutes * s.HourlyRate / 60;
        var production = s.Materials + s.Packaging + s.ShippingCost + s.OtherCosts;
        var fees = revenue * feeRate + fixedFees;
        var profit = revenue - labor - production - fees;
        var margin = revenue != 0 ? profit / revenue * 100 : 0;

        decimal? PriceFor(decimal marginPercent)
        {
            var share = 1 - feeRate - marginPercent / 100;
            if (share <= 0) return null;
            var neededRevenue = (labor + production + fixedFees) / share;
            return Math.Max(0, (neededRevenue - s.ShippingCharged) / keptShare);
        }

        return new CostResult(revenue, labor, production, fees, profit, margin, PriceFor(0), PriceFor(s.TargetMarginPercent));
    }

    public static void ValidateSale(SaleEntry sale)
    {
        if (string.IsNullOrWhiteSpace(sale.Reference))
            throw new ArgumentException("Renseignez une référence (ex. commande-article).");
        if (sale.Quantity < 1)
            throw new ArgumentException("La quantité doit être d’au moins 1.");
        decimal[] amounts =
        [
            sale.ItemRevenue, sale.ShippingCharged, sale.Refunds, sale.Fees, sale.UnitCost, sale.Packaging,
            sale.ShippingCost, sale.Ads, sale.OtherCosts,
        ];
        if (amounts.Any(a => a < 0))
            throw new ArgumentException("Les montants ne peuvent pas être négatifs. Indiquez 0 si aucun coût.");
    }

    /// <summary>Before/after summary: visits per day, conversion, revenue per visit and, when both costs are known, the result.</summary>
    public static string Compare(VariantComparison comparison)
    {
        var (before, after) = (comparison.Before, comparison.After);
        Check(before, "avant");
        Check(after, "après");
        if (after.From <= before.To)
            throw new ArgumentException("La période après doit commencer après la fin de la période avant.");

        static decimal PerDay(VariantPeriod p, decimal value) => value / ((p.To.Date - p.From.Date).Days + 1);
        static string Money(decimal? value) => value is { } v ? $"{v:0.00} €" : "—";

        var conversion = $"Conversion : {before.ConversionDisplay} → {after.ConversionDisplay}";
        if (before.Conversion is { } b && after.Conversion is { } a)
            conversion += $" ({a - b:+0.00;-0.00;0.00} pt)";
        var parts = new List<string>
        {
            $"Visites/jour : {PerDay(before, before.Visits):0.0} → {PerDay(after, after.Visits):0.0}",
            conversion,
            $"Revenu par visite : {Money(before.RevenuePerVisit)} → {Money(after.RevenuePerVisit)}",
        };
        if (before.Costs is { } beforeCosts && after.Costs is { } afterCosts)
            parts.Add($"Résultat : {Money(before.Revenue - beforeCosts)} → {Money(after.Revenue - afterCosts)}");
        return string.Join(" · ", parts);
    }

    private static void Check(VariantPeriod period, string label)
    {
        if (period.From.Date > period.To.Date)
            throw new ArgumentException($"La période {label} se termine avant de commencer.");
        if (period.Visits < 0 || period.Orders < 0 || period.Price < 0 || period.Revenue < 0 || period.Costs < 0)
            throw new ArgumentException($"Les chiffres de la période {label} ne peuvent pas être négatifs.");
    }
}
