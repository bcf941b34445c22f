/*
 * Converts sales to and from a fixed 15-column CSV. Read parses the text with CsvUtils, normalises
 * the headers and maps each row to a SaleEntry by column name rather than position. It throws on
 * the first bad row or on a duplicate reference, so no partial list is returned. Write emits
 * Header and then one record per sale in that same order, so its output reads back through Read.
 */
using System.Globalization;
using MiroRix.Application.Listings;

namespace MiroRix.Application.Workspace;

/// <summary>Reads and writes sales in a stable CSV order, EUR amounts and standard separators.</summary>
public static class SalesCsv
{
    /// <summary>
    /// Read requires only the first 13 names. The notes and couts_verifies columns may be absent
    /// and then read as empty.
    /// </summary>
    public static readonly string[] Header =
    [
        "reference", "date", "produit", "quantite", "articles_eur", "port_facture_eur",
        "remboursement_eur", "frais_eur", "cout_unitaire_eur", "emballage_eur", "port_reel_eur",
        "publicite_eur", "autres_eur", "notes", "couts_verifies",
    ];

    public static List<SaleEntry> Read(TextReader reader)
    {
        var (headers, rows) = CsvUtils.Parse(reader);
        // Trimming, dropping a leading byte-order mark and lowercasing let headers such as "Date"
        // or a BOM-prefixed "reference" still match.
        headers = headers.Select(h => h.Trim().TrimStart('\uFEFF').ToLowerInvariant()).ToList();
        if (!Header.Take(13).All(headers.Contains))
            throw new ArgumentException("CSV non reconnu. Exportez le modèle SEO Studio puis utilisez les mêmes colonnes (virgules comme séparateurs, montants en EUR).");

        string Field(string key, List<string> row)
        {
            // A missing column or a row shorter than the header yields an empty string instead of
            // an exception.
            int index = headers.IndexOf(key);
            return index >= 0 && index < row.Count ? row[index].Trim() : "";
        }

        decimal Amount(string key, List<string> row, int i)
        {
            // Commas become points, so "12,50" parses as 12.5. Thousands separators and exponents
            // are not accepted, and an empty cell fails, which is why the message asks for 0.
            if (!decimal.TryParse(Field(key, row).Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException($"Ligne {i + 2} : montant invalide pour {key}. Indiquez 0 si aucun coût.");
            return value;
        }

        var sales = new List<SaleEntry>();
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (!DateTime.TryParseExact(Field("date", row), ["yyyy-MM-dd", "dd/MM/yyyy"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new ArgumentException($"Ligne {i + 2} : date attendue au format AAAA-MM-JJ ou JJ/MM/AAAA.");
            if (!int.TryParse(Field("quantite", row), out var quantity))
                throw new ArgumentException($"Ligne {i + 2} : quantité invalide.");
            var confirmed = Field("couts_verifies", row).ToLowerInvariant();
            // An empty value is accepted and counts as not confirmed, the same as "non" or
            // "false".
            if (confirmed is not ("" or "oui" or "non" or "true" or "false"))
                throw new ArgumentException($"Ligne {i + 2} : couts_verifies doit être oui ou non.");

            var sale = new SaleEntry
            {
                Reference = Field("reference", row),
                Date = date,
                Product = Field("produit", row),
                Quantity = quantity,
                ItemRevenue = Amount("articles_eur", row, i),
                ShippingCharged = Amount("port_facture_eur", row, i),
                Refunds = Amount("remboursement_eur", row, i),
                Fees = Amount("frais_eur", row, i),
                UnitCost = Amount("cout_unitaire_eur", row, i),
                Packaging = Amount("emballage_eur", row, i),
                ShippingCost = Amount("port_reel_eur", row, i),
                Ads = Amount("publicite_eur", row, i),
                OtherCosts = Amount("autres_eur", row, i),
                Notes = Field("notes", row),
                CostsConfirmed = confirmed is "oui" or "true",
            };
            BusinessCalculations.ValidateSale(sale);
            sales.Add(sale);
        }
        // References are compared ignoring case, so "A-1" and "a-1" collide and the whole import
        // is rejected.
        if (sales.Select(s => s.Reference).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sales.Count)
            throw new ArgumentException("Plusieurs lignes partagent la même référence. Utilisez une référence unique par ligne (ex. commande-article).");
        return sales;
    }

    public static string Write(IEnumerable<SaleEntry> sales)
    {
        // Prints up to four decimals with no trailing zeros, so 12.50 becomes "12.5" and 3 becomes
        // "3".
        static string N(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
        var lines = new List<string> { CsvUtils.FormatRecord(Header) };
        foreach (var s in sales)
            lines.Add(CsvUtils.FormatRecord(
            [
                s.Reference, s.Date.ToString("yyyy-MM-dd"), s.Product, s.Quantity.ToString(CultureInfo.InvariantCulture),
                N(s.ItemRevenue), N(s.ShippingCharged), N(s.Refunds), N(s.Fees), N(s.UnitCost), N(s.Packaging),
                N(s.ShippingCost), N(s.Ads), N(s.OtherCosts), s.Notes, s.CostsConfirmed ? "oui" : "non",
            ]));
        // Lines are joined with the platform newline, and no newline follows the last record.
        return string.Join(Environment.NewLine, lines);
    }
}
