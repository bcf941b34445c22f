/*
 * Holds one saved pricing scenario as an immutable record: sale price, discount, shipping charged,
 * per-item costs, percentage and fixed fees, and a target margin.
 */
namespace MiroRix.Application.Workspace;

/// <summary>A saved scenario of price and costs, reusable across listings.</summary>
public record CostScenario
{
    /// <summary>
    /// Each new instance gets its own Guid unless one is supplied through init.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public int? ListingId { get; init; }
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal ShippingCharged { get; init; }
    public decimal Materials { get; init; }
    public decimal Minutes { get; init; }
    public decimal HourlyRate { get; init; }
    public decimal Packaging { get; init; }
    public decimal ShippingCost { get; init; }
    public decimal OtherCosts { get; init; }
    public decimal TransactionPercent { get; init; }
    public decimal PaymentPercent { get; init; }
    public decimal RegulatoryPercent { get; init; }
    public decimal AdvertisingPercent { get; init; }
    public decimal FixedFees { get; init; }
    public decimal ListingFee { get; init; }
    public decimal VatOnFeesPercent { get; init; }
    public decimal TargetMarginPercent { get; init; } = 30;
    public string FeeProfile { get; init; } = "Personnalisé · EUR";

    /// <summary>
    /// The price is formatted with two decimals under the current culture. For example, Name "Base"
    /// and Price 12.5 give "Base · 12.50 €".
    /// </summary>
    public string Display => $"{Name} · {Price:0.00} €";
}
