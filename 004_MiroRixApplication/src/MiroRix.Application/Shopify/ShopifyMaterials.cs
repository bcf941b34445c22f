namespace MiroRix.Application.Shopify;

/// <summary>
/// A movement in the raw-material stock ledger.
/// </summary>
public sealed record ShopifyMaterialMovement(
    string Id,
    string MaterialId,
    string OperationKey,
    string Kind,
    decimal QuantityDelta,
    DateTimeOffset CreatedAt,
    string? Note = null);

/// <summary>
/// A single calendar bucket of the material ledger. Inflows, Outflows and
/// MovementCount cover that bucket only; EndingStock is the cumulative balance at
/// the end of the bucket.
/// </summary>
public sealed record ShopifyMaterialHistoryBucket(
    DateOnly Period,
    decimal Inflows,
    decimal Outflows,
    decimal EndingStock,
    int MovementCount);

/// <summary>
/// Coverage metadata for a material's movement history.
/// </summary>
public sealed record ShopifyMaterialHistorySummary(
    bool HasCoverage,
    bool IsPartial,
    DateTimeOffset? CoveredFrom,
    decimal? StartingStock,
    decimal Inflows,
    decimal Outflows,
    decimal CurrentStock,
    IReadOnlyList<ShopifyMaterialHistoryBucket> Buckets);

/// <summary>
/// A point-in-time view of the materials catalog and the recipes that link finished
/// products to the materials they consume.
/// </summary>
public sealed record ShopifyMaterialsSnapshot(
    string ShopDomain,
    IReadOnlyList<ShopifyRawMaterial> Materials,
    IReadOnlyList<ShopifyBillOfMaterialLine> BillOfMaterials,
    IReadOnlyList<ShopifyMaterialMovement> Movements,
    string CurrencyCode = "")
{
    /// <summary>
    /// Snapshot for a shop with no materials, recipes or movements, with CurrencyCode left at its
    /// parameter default. The lists come from Array.Empty, so repeated calls share the same cached
    /// zero-length instances instead of allocating, and callers get empty lists rather than null.
    /// </summary>
    public static ShopifyMaterialsSnapshot Empty(string shop) => new(
        shop,
        Array.Empty<ShopifyRawMaterial>(),
        Array.Empty<ShopifyBillOfMaterialLine>(),
        Array.Empty<ShopifyMaterialMovement>());
}
