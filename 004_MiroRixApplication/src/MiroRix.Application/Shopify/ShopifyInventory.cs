/*
 * Records a raw material's stock, cost and low-stock threshold with display strings, plus a
 * bill-of-materials line giving each variant unit's material quantity.
 */
namespace MiroRix.Application.Shopify;

public sealed record ShopifyRawMaterial(
    string Id,
    string Name,
    string Unit,
    decimal Stock,
    decimal UnitCost,
    decimal LowStockThreshold,
    string CurrencyCode,
    string? Supplier = null)
{
    public DateTimeOffset? CreatedAt { get; init; }
    /// <summary>
    /// Stock equal to the threshold already counts as low.
    /// </summary>
    public bool IsLow => Stock <= LowStockThreshold;
    public string StockDisplay => $"{Stock:0.##} {Unit}";
    public string UnitCostDisplay => $"{UnitCost:0.00} {CurrencyCode} / {Unit}";
}

public sealed record ShopifyBillOfMaterialLine(string VariantId, string MaterialId, decimal QuantityPerUnit);
