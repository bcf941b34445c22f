/*
 * Builds one CSV text with a header row and fifteen shared columns. Material rows follow, sorted
 * by name, then bill-of-materials rows sorted by variant display name and then material name, then
 * movement rows sorted by time and then id. Cells that a record kind does not use stay empty. Text
 * cells go through Text for quoting, while numbers are passed as CsvNumber and written unquoted.
 */
using System.Globalization;
using System.Text;

namespace MiroRix.Application.Shopify;

/// <summary>Serialises the locally stored raw materials, usage matrix and immutable movement log without side effects.</summary>
public static class ShopifyMaterialsCsvExportService
{
    private static readonly string[] Headers =
    [
        "record_type", "shop", "currency", "material", "unit", "stock", "unit_cost", "low_stock_threshold",
        "supplier", "variant", "quantity_per_product", "movement_date_utc", "movement_kind", "movement_delta", "note"
    ];

    public static string Build(ShopifyMaterialsSnapshot snapshot, IReadOnlyDictionary<string, string>? variantNames = null)
    {
        var builder = new StringBuilder();
        builder.AppendLine(string.Join(',', Headers.Select(Text)));
        // Used by the usage and movement rows. A duplicate material id makes ToDictionary throw,
        // and an unknown id leaves the material columns blank.
        var materials = snapshot.Materials.ToDictionary(material => material.Id, StringComparer.Ordinal);
        foreach (var material in snapshot.Materials.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            Row(new object[] { "material", snapshot.ShopDomain, snapshot.CurrencyCode, material.Name, material.Unit, Number(material.Stock), Number(material.UnitCost), Number(material.LowStockThreshold), material.Supplier ?? "", "", "", "", "", "", "" });
        // A variant missing from the optional variantNames falls back to its raw id, both for
        // sorting and in the variant cell.
        foreach (var usage in snapshot.BillOfMaterials.OrderBy(item => variantNames?.GetValueOrDefault(item.VariantId) ?? item.VariantId, StringComparer.CurrentCultureIgnoreCase).ThenBy(item => materials.GetValueOrDefault(item.MaterialId)?.Name ?? item.MaterialId, StringComparer.CurrentCultureIgnoreCase))
        {
            var material = materials.GetValueOrDefault(usage.MaterialId);
            Row(new object[] { "bill_of_materials", snapshot.ShopDomain, snapshot.CurrencyCode, material?.Name ?? "", material?.Unit ?? "", material is null ? "" : Number(material.Stock), material is null ? "" : Number(material.UnitCost), material is null ? "" : Number(material.LowStockThreshold), material?.Supplier ?? "", variantNames?.GetValueOrDefault(usage.VariantId) ?? usage.VariantId, Number(usage.QuantityPerUnit), "", "", "", "" });
        }
        foreach (var movement in snapshot.Movements.OrderBy(item => item.CreatedAt).ThenBy(item => item.Id, StringComparer.Ordinal))
        {
            var material = materials.GetValueOrDefault(movement.MaterialId);
            // Timestamps are converted to UTC and written in round-trip "O" format, so the offset
            // is always +00:00.
            Row(new object[] { "movement", snapshot.ShopDomain, snapshot.CurrencyCode, material?.Name ?? "", material?.Unit ?? "", material is null ? "" : Number(material.Stock), material is null ? "" : Number(material.UnitCost), material is null ? "" : Number(material.LowStockThreshold), material?.Supplier ?? "", "", "", movement.CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), movement.Kind, Number(movement.QuantityDelta), movement.Note ?? "" });
        }
        return builder.ToString();
        // Local function that appends to builder. CsvNumber cells skip Text, and any other value
        // is formatted with the invariant culture and quoted.
        void Row(params object[] values) => builder.AppendLine(string.Join(',', values.Select(value => value is CsvNumber number ? number.Value : Text(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""))));
    }

    /// <summary>
    /// Invariant formatting keeps the decimal point a dot, so 1.5 never becomes 1,5.
    /// </summary>
    private static CsvNumber Number(decimal value) => new(value.ToString(CultureInfo.InvariantCulture));

    private static string Text(string value)
    {
        var trimmed = value.TrimStart();
        // The test looks past leading spaces, but the apostrophe goes before the original value,
        // so " =A1" becomes "' =A1". A text cell holding "-5" also gets the prefix.
        var safe = trimmed.Length > 0 && trimmed[0] is '=' or '+' or '-' or '@' ? "'" + value : value;
        // Inner quotes are doubled, so a"b is written as "a""b".
        return $"\"{safe.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>Numeric cells deliberately stay raw so adjacent quotes cannot make Excel treat them as locale-mangled strings.</summary>
    private sealed record CsvNumber(string Value);
}
