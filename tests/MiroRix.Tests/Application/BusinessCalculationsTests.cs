using MiroRix.Application.Workspace;

namespace MiroRix.Tests.Application;

public sealed class BusinessCalculationsTests
{
    // 50 € listed, 20 % off → 40 € + 10 € shipping charged = 50 € revenue.
    // Labor 30 min × 12 €/h = 6 €; production 2 + 1 + 8 = 11 €.
    // Fees: (5 + 3) % × 1.25 VAT = 10 % of revenue = 5 €, plus (0.40 + 0.40) × 1.25 = 1 € → 6 €.
    // Profit 50 − 6 − 11 − 6 = 27 € → margin 54 %.
    // Break-even: revenue (6 + 11 + 1) / 0.9 = 20 € → price (20 − 10) / 0.8 = 12.50 €.
    // Target 30 %: revenue 18 / 0.6 = 30 € → price (30 − 10) / 0.8 = 25 €.
    private static readonly CostScenario Scenario = new()
    {
        Price = 50, DiscountPercent = 20, ShippingCharged = 10,
        Materials = 2, Minutes = 30, HourlyRate = 12, Packaging = 1, ShippingCost = 8,
        TransactionPercent = 5, PaymentPercent = 3, FixedFees = 0.40m, ListingFee = 0.40m,
        VatOnFeesPercent = 25, TargetMarginPercent = 30,
    };

    [Fact]
    public void Calculate_gives_profit_margin_break_even_and_target_price_a_zero_price_no_margin_and_an_unreachable_target_none()
    {
        Assert.Equal(new CostResult(50m, 6m, 11m, 6m, 27m, 54m, 12.5m, 25m), BusinessCalculations.Calculate(Scenario));
        // Price 0 and shipping 0: revenue 0, and fees are only the fixed 1 €. Profit is 0 − 6 − 11
        // − 1 = −18 €, and the margin is 0 rather than a division by zero. Break-even 18 / 0.9 =
        // 20 → 20 / 0.8 = 25 €. Target 18 / 0.6 = 30 → 37.5 €.
        Assert.Equal(new CostResult(0m, 6m, 11m, 1m, -18m, 0m, 25m, 37.5m), BusinessCalculations.Calculate(Scenario with { Price = 0, ShippingCharged = 0 }));

        // At 90 % the divisor is 1 − 0.10 − 0.90 = 0, so no price reaches the target. Break-even
        // still comes out at 12.50.
        var unreachable = BusinessCalculations.Calculate(Scenario with { TargetMarginPercent = 90 });
        Assert.Equal((12.5m, (decimal?)null), (unreachable.BreakEvenPrice, unreachable.TargetPrice));
    }

    /// <summary>
    /// Each row breaks one rule: a negative cost, a 100 % discount, or a 100 % target margin.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, 30)]
    [InlineData(0, 100, 30)]
    [InlineData(0, 0, 100)]
    public void Calculate_refuses_negative_amounts_a_full_discount_and_a_full_target_margin(int materials, int discount, int target)
    {
        Assert.Throws<ArgumentException>(() => BusinessCalculations.Calculate(
            Scenario with { Materials = materials, DiscountPercent = discount, TargetMarginPercent = target }));
    }
}
