/*
 * Row model for one listing in the catalog grid. Data is set once through init-only properties,
 * and display strings and flags are recomputed from it on every read. Only IsChecked raises change
 * notifications, so the derived values do not refresh on their own. A present RemoteId marks the
 * listing as linked to Etsy, and that link, combined with State, decides which sync and stock
 * badges apply. Score and QualityScore are grouped into tiers that drive the colour flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MiroRix.Desktop.Models;

/// <summary>
/// Ligne de la liste des announcements.
/// </summary>
public partial class ListingRowVm : ObservableObject
{
    /// <summary>
    /// The only property here that raises PropertyChanged; every other value is fixed once the row
    /// is built.
    /// </summary>
    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    public required int Id { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    public string Section { get; init; }

    public string Reference { get; init; }

    public long? RemoteId { get; init; }

    /// <summary>
    /// Linked means RemoteId has a value; IsSyncedActive, IsSyncedOther and both stock badge flags
    /// reuse this test.
    /// </summary>
    public bool CanPublishToEtsy => RemoteId.HasValue;
    public required string Title { get; init; }

    public required decimal Price { get; init; }

    public required string Currency { get; init; }

    public required int Quantity { get; init; }

    public required string State { get; init; }

    public required int TagsCount { get; init; }

    public string? ImageUrl { get; init; }

    public int? Score { get; init; }

    public int? QualityScore { get; init; }

    public long? UnitsSold { get; init; }

    public int? SalesOrders { get; init; }

    public long? Views { get; init; }

    public DateTimeOffset? ViewsSynchronizedAt { get; init; }

    /// <summary>
    /// N0 formats with the current culture's group separator and no decimals; a null view count
    /// gives the "not available" text instead.
    /// </summary>
    public string ViewsDisplay =>
        Views.HasValue ? $"{Views:N0} vue(s) Etsy" : "Vues Etsy : non disponibles";

    public string ViewsHelp
    {
        get
        {
            const string basis = "Vues de l’annonce fournies par Etsy, actualisées quotidiennement côté Etsy. Ce ne sont pas des visiteurs uniques. Le filtre de dates du catalogue ne modifie pas la période de ce compteur.";

            // LocalDateTime shifts the sync time to the machine's time zone before the short "g"
            // date-and-time format is applied.
            var freshness = ViewsSynchronizedAt.HasValue
                ? $" Catalogue récupéré le {ViewsSynchronizedAt.Value.LocalDateTime:g}."
                : " Synchronisez le catalogue pour récupérer les données disponibles.";

            return basis + freshness;
        }
    }

    public string SalesDisplay => UnitsSold.HasValue
        ? $"{UnitsSold:N0} unité(s) vendue(s)"
        : "Ventes non synchronisées";

    public string SalesOrdersDisplay => SalesOrders.HasValue
        ? $"Dans {SalesOrders:N0} commande(s) payée(s)"
        : "Actualisez les ventes pour lire l’historique Etsy.";

    public bool HasVideo { get; init; }

    public MiroRix.Application.Scoring.ListingAttention? Attention { get; init; }

    public string? ListingType { get; init; }

    /// <summary>
    /// Matching is exact and case-sensitive: "download" and "digital" share a label, and null or
    /// any other value falls to the default.
    /// </summary>
    public string TypeDisplay => ListingType switch
    {
        "physical" => "Produit physique",
        "download" or "digital" => "Produit numérique",
        "both" => "Physique et numérique",
        _ => "Non renseigné",
    };

    /// <summary>
    /// Always two decimals: Price 12.5 with Currency "EUR" gives "12.50 EUR", using the current
    /// culture's decimal separator.
    /// </summary>
    public string PriceDisplay => $"{Price:0.00} {Currency}";

    public string ScoreDisplay => Score is null ? "—" : $"{Score}/100";

    /// <summary>Rupture : quantité disponible (Etsy) = 0.</summary>
    public bool IsOutOfStock => Quantity <= 0;

    /// <summary>En stock : quantité disponible (Etsy) strictement positive.</summary>
    public bool IsInStock => !IsOutOfStock;

    /// <summary>Stock bas : entre 1 et 4 unités (avant rupture).</summary>
    public bool IsLowStock => Quantity > 0 && Quantity < 5;

    /// <summary>Libellé d'état du stock pour la DataGrid.</summary>
    public string StockStatusLabel => IsOutOfStock ? "Rupture" : "En stock";

    /// <summary>
    /// Case-sensitive mapping; an unknown state is shown as stored. State is required, so it is
    /// never null here.
    /// </summary>
    public string StateLabel => State switch
    {
        "importe" => "Importée",
        "draft" => "Brouillon",
        "active" => "Active",
        "expired" => "Expirée",
        "inactive" => "Inactive",
        "sold_out" => "Vendue",
        _ => State
    };

    /// <summary>
    /// Case-insensitive, unlike StateLabel, so "ACTIVE" counts as active while its label stays
    /// "ACTIVE".
    /// </summary>
    public bool IsActiveState => State.Equals("active", StringComparison.OrdinalIgnoreCase);

    /// <summary>Liée à Etsy et active.</summary>
    public bool IsSyncedActive => CanPublishToEtsy && IsActiveState;

    /// <summary>Liée à Etsy mais pas active (brouillon, expirée, inactive, vendue…).</summary>
    public bool IsSyncedOther => CanPublishToEtsy && !IsActiveState;

    /// <summary>Badge stock « EN STOCK » uniquement pour les listings non liées à Etsy.</summary>
    public bool ShowStockBadgeOk => !CanPublishToEtsy && IsInStock;

    /// <summary>Badge stock « RUPTURE » uniquement pour les listings non liées à Etsy.</summary>
    public bool ShowStockBadgeOut => !CanPublishToEtsy && IsOutOfStock;

    /// <summary>Tranche du score : good (>=80), warning (60..79), bad (&lt;60), unknown.</summary>
    public string ScoreTier => Score switch
    {
        null => "unknown",
        >= 80 => "good",
        >= 60 => "warning",
        _ => "bad"
    };

    /// <summary>
    /// Tiers are tested top-down: 85 gives good, 79 gives warning, 59 gives bad, and null gives
    /// unknown, which leaves all three flags false.
    /// </summary>
    public bool IsScoreGood => ScoreTier == "good";
    public bool IsScoreWarning => ScoreTier == "warning";
    public bool IsScoreBad => ScoreTier == "bad";

    public string QualityScoreDisplay => QualityScore is null ? "—" : $"{QualityScore}/100";

    /// <summary>
    /// Same thresholds as ScoreTier, applied to QualityScore: 80 and up gives good, 60–79 gives
    /// warning, below 60 gives bad.
    /// </summary>
    public string QualityScoreTier => QualityScore switch
    {
        null => "unknown",
        >= 80 => "good",
        >= 60 => "warning",
        _ => "bad"
    };

    public bool IsQualityScoreGood => QualityScoreTier == "good";
    public bool IsQualityScoreWarning => QualityScoreTier == "warning";
    public bool IsQualityScoreBad => QualityScoreTier == "bad";
}
