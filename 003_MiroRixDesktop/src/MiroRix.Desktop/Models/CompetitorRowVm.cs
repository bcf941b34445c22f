/*
 * Display rows for a competitor shop and its public listings, with text properties that format the
 * price and the listing count for the view.
 */
using System.Collections.ObjectModel;
using MiroRix.Domain.Entities;

namespace MiroRix.Desktop.Models;

public class CompetitorListingRowVm
{
    public string Title { get; init; } = "";
    public decimal? Price { get; init; }
    public long EtsyListingId { get; init; }
    /// <summary>
    /// For example, 12.5 shows as "12.50 €", and a missing price shows a fixed fallback text.
    /// </summary>
    public string PriceDisplay => Price.HasValue ? $"{Price:0.00} €" : "Prix inconnu";
}

public class CompetitorRowVm
{
    public int Id { get; init; }
    public string ShopName { get; init; } = "";
    public int ListingsCount { get; init; }
    public ObservableCollection<CompetitorListingRowVm> Listings { get; } = [];
    public string Summary => $"{ShopName} · {ListingsCount} annonce(s) publique(s) détectée(s)";
}
