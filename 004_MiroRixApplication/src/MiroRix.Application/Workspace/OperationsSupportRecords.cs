/*
 * Immutable records for shop tasks, sales entries and per-period variant statistics, each
 * computing its status, totals and display strings from its own init-only values with no shared
 * state.
 */
namespace MiroRix.Application.Workspace;

public record ShopTask
{
    /// <summary>
    /// Each new record gets a fresh Guid, but a with-expression copy keeps the source's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public int? ListingId { get; init; }
    public string ListingTitle { get; init; } = "";
    public string Title { get; init; } = "";
    public string Notes { get; init; } = "";
    public DateTime DueDate { get; init; } = DateTime.Today;
    public string Kind { get; init; } = "SEO";
    public string Priority { get; init; } = "Normale";
    public bool Done { get; init; }
    /// <summary>
    /// Compares dates only, so a task due yesterday and not done is overdue, while one due today is
    /// not; a done task is never overdue.
    /// </summary>
    public bool IsOverdue => !Done && DueDate.Date < DateTime.Today;
    /// <summary>
    /// Done takes precedence over overdue when choosing the marker.
    /// </summary>
    public string Display => $"{(Done ? "✓" : IsOverdue ? "!" : "○")} {Title}";
    public string Detail => $"{DueDate:dd/MM/yyyy} · {Kind} · {Priority}";
}

public record SaleEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Reference { get; init; } = "";
    public int? ListingId { get; init; }
    public string Product { get; init; } = "";
    public DateTime Date { get; init; } = DateTime.Today;
    public int Quantity { get; init; } = 1;
    public decimal ItemRevenue { get; init; }
    public decimal ShippingCharged { get; init; }
    public decimal Refunds { get; init; }
    public decimal Fees { get; init; }
    public decimal UnitCost { get; init; }
    public decimal Packaging { get; init; }
    public decimal ShippingCost { get; init; }
    public decimal Ads { get; init; }
    public decimal OtherCosts { get; init; }
    public string Notes { get; init; } = "";
    public bool CostsConfirmed { get; init; }
    public decimal Revenue => ItemRevenue + ShippingCharged - Refunds;
    /// <summary>
    /// Only UnitCost is multiplied by Quantity; the other costs are totals for the entry. Example:
    /// revenue 20 + shipping 5 − refunds 0 = 25, costs 4×2 + fees 3 = 11, profit 14.
    /// </summary>
    public decimal Costs => UnitCost * Quantity + Packaging + ShippingCost + Fees + Ads + OtherCosts;
    public decimal Profit => Revenue - Costs;
    public string Display => $"{Date:dd/MM/yyyy} · {Reference} · {Product}";
    public string ProfitDisplay => $"{Profit:0.00} € de résultat saisi";
}

public record VariantPeriod
{
    public DateTime From { get; init; } = DateTime.Today;
    public DateTime To { get; init; } = DateTime.Today;
    public string Title { get; init; } = "";
    public string Photo { get; init; } = "";
    public decimal Price { get; init; }
    public int Visits { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal? Costs { get; init; }
    /// <summary>
    /// Zero visits yields null instead of dividing by zero; 3 orders over 150 visits gives 2.
    /// </summary>
    public decimal? Conversion => Visits > 0 ? Orders * 100m / Visits : null;
    public decimal? RevenuePerVisit => Visits > 0 ? Revenue / Visits : null;
    public string ConversionDisplay => Conversion is { } value ? $"{value:0.00} %" : "Sans visites";
}
