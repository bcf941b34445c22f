/*
 * Turns profitability rows into CSV text with one header line and then one line per row. Decimals
 * are written in invariant culture, missing values become empty strings and every cell, headers
 * included, goes through Escape. Build walks the rows once and appends to a single StringBuilder,
 * returning nothing until all rows are written.
 */
using System.Globalization;
using System.Text;

namespace MiroRix.Application.Shopify;

public sealed record ShopifyProfitabilityExportRow(
    string ProductTitle,
    string VariantTitle,
    string Sku,
    decimal? Price,
    bool? PriceIncludesTax,
    bool? IsTaxable,
    ShopifyVariantCostProfile Costs,
    ShopifyProfitabilityResult Result,
    decimal? FixedCostsPerPeriod,
    bool CostsSaved,
    decimal? KnownVariableCostFloor);

public static class ShopifyProfitabilityCsvExportService
{
    /// <summary>
    /// The order must match the values array in Build position by position (31 columns each), since
    /// nothing checks the counts. EstimatedProductTax holds Result.CollectedTax and
    /// ShippingIncomeBeforeTax holds Costs.ShippingIncome.
    /// </summary>
    private static readonly string[] Headers =
    [
        "Product", "Variant", "SKU", "ShopifyPrice", "Currency", "PriceIncludesTax", "Taxable", "MaterialCost",
        "LaborMinutes", "HourlyLaborRate", "CustomizationCost", "PackagingCost", "PaymentFeePercent", "PaymentFeeFixed",
        "ShippingIncomeBeforeTax", "ShippingCost", "AttributedAdvertising", "OtherVariableCosts", "TaxRatePercent",
        "ReferenceRevenue", "EstimatedProductTax", "VariableCosts", "ContributionMargin", "MarkupRatePercent",
        "TargetPrice", "FixedCostsPerPeriod", "BreakEvenUnits", "KnownVariableCostFloor", "CostStatus", "MissingInput", "CostsUpdatedAt"
    ];

    public static string Build(IEnumerable<ShopifyProfitabilityExportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var csv = new StringBuilder();
        csv.AppendLine(string.Join(',', Headers.Select(Escape)));
        foreach (var row in rows)
        {
            // A null row throws partway through, and the lines built so far are discarded with the
            // builder.
            ArgumentNullException.ThrowIfNull(row);
            string[] values =
            [
                row.ProductTitle, row.VariantTitle, row.Sku, N(row.Price), row.Costs.CurrencyCode,
                B(row.PriceIncludesTax), B(row.IsTaxable), N(row.Costs.MaterialCost), N(row.Costs.LaborMinutes),
                N(row.Costs.HourlyLaborRate), N(row.Costs.CustomizationCost), N(row.Costs.PackagingCost),
                N(row.Costs.PaymentFeePercent), N(row.Costs.PaymentFeeFixed), N(row.Costs.ShippingIncome), N(row.Costs.ShippingCost),
                N(row.Costs.AttributedAdvertising), N(row.Costs.OtherVariableCosts), N(row.Costs.TaxRate), N(row.Result.ReferenceRevenue),
                N(row.Result.CollectedTax), N(row.Result.VariableCosts), N(row.Result.ContributionMargin), N(row.Result.MarkupRate),
                N(row.Result.TargetPrice), N(row.FixedCostsPerPeriod), N(row.Result.BreakEvenUnits), N(row.KnownVariableCostFloor),
                row.CostsSaved ? row.Result.IsComplete ? "complete" : "incomplete" : row.Result.IsComplete ? "complete-unsaved" : "incomplete-unsaved",
                row.Result.MissingCost, row.Costs.UpdatedAt.ToString("O", CultureInfo.InvariantCulture)
            ];
            // AppendLine uses Environment.NewLine, so line endings follow the platform.
            csv.AppendLine(string.Join(',', values.Select(Escape)));
        }
        return csv.ToString();
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator and decimal scale is kept, e.g. 12.50m
    /// gives "12.50".
    /// </summary>
    private static string N(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";
    private static string B(bool? value) => value is null ? "" : value.Value ? "true" : "false";
    /// <summary>
    /// Wraps each value in quotes and doubles inner quotes so commas and line breaks stay in one
    /// field, e.g. a"b becomes "a""b"; null becomes an empty quoted field.
    /// </summary>
    private static string Escape(string value) => "\"" + (value ?? "").Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
