/*
 * Immutable records carrying Shopify order tallies by status and inventory rows per variant and
 * location, with a snapshot pairing rows with a sync time and string-keyed low-stock thresholds.
 */
namespace MiroRix.Application.Shopify;

public record ShopifyOrderCounts(
    int Total,
    int Unprocessed,
    int ToPrepare,
    int ToShip,
    int Fulfilled,
    int Cancelled);

/// <summary>
/// For variant "42" with a null LocationId, Key gives "42|none".
/// </summary>
public record ShopifyInventoryRow(
    string ProductId,
    string ProductTitle,
    string VariantId,
    string VariantTitle,
    string? Sku,
    bool Tracked,
    string? LocationId,
    string? LocationName,
    int? Available,
    int? OnHand,
    int? Committed,
    int? Incoming,
    bool HasMoreLocations = false,
    string? InventoryItemId = null)
{
    /// <summary>Unique key per (variant, location) combination.</summary>
    public string Key => $"{VariantId}|{LocationId ?? "none"}";
}

public record ShopifyInventorySnapshot(
    DateTimeOffset SyncedAt,
    List<ShopifyInventoryRow> Rows,
    Dictionary<string, int> LowStockThresholds);

/// <summary>
/// HasMoreLocations here flags the whole result, apart from each row's own flag.
/// </summary>
public record ShopifyInventoryResult(
    List<ShopifyInventoryRow> Rows,
    bool HasMoreLocations = false);
