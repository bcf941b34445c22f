using System.Globalization;
using System.Text;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Service pour exporter les données commerciales de Shopify au format CSV,
/// en agrégeant par jour, mois, jour de la semaine et heure.
/// </summary>
public static class ShopifyCommercialCsvExportService
{
    /// <summary>
    /// Construit un fichier CSV des performances commerciales sur la période selectionnée.
    /// </summary>
    /// <param name="snapshot">Les données brutes de Shopify.</param>
    /// <param name="days">Nombre de jours sur lequel compiler les métriques.</param>
    /// <param name="culture">Culture pour le formatage local.</param>
    /// <param name="currentProducts">Liste des produits actifs pour calculer les ruptures catalogues.</param>
    /// <returns>Contenu textuel du fichier CSV.</returns>
    public static string Build(
        ShopifyCommercialSnapshot snapshot,
        int days,
        CultureInfo? culture = null,
        IReadOnlyList<ShopifyProduct>? currentProducts = null)
    {
        // The culture only affects the weekday names. Counts, amounts, dates and hours are always
        // written with the invariant culture.
        culture ??= CultureInfo.CurrentCulture;
        var metrics = ShopifyCommercialMetricsService.Calculate(snapshot, days, false);
        var advanced = ShopifyCommercialAnalyticsService.CalculateAdvanced(snapshot, days);
        // Day, weekday and hour buckets use the shop's time zone, so they follow the shop's local
        // calendar. FindSystemTimeZoneById throws if the snapshot carries an id the host does not
        // know.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.TimeZone);
        
        // Filtrer les commandes sur la période pertinente
        var orders = snapshot.Orders
            .Where(order => !order.IsTest
                         && !order.IsCancelled
                         && order.CreatedAt <= snapshot.RetrievedAt
                         && DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(order.CreatedAt, zone).Date) >= metrics.CoveredFrom)
            .ToArray();

        var builder = new StringBuilder();
        builder.Append(Csv("Type"))
               .Append(',')
               .Append(Csv("Label"))
               .Append(',')
               .Append(Csv("Order count"))
               .Append(',')
               .Append(Csv("Amount (" + snapshot.CurrencyCode + ")"))
               .AppendLine();

        // Count and amount use the invariant culture so the decimal separator is always '.', never
        // a ',' that would split the CSV field. A null amount leaves the last cell empty.
        void Row(string type, string label, int count, decimal? amount)
        {
            builder.Append(Csv(type))
                   .Append(',')
                   .Append(Csv(label))
                   .Append(',')
                   .Append(count.ToString(CultureInfo.InvariantCulture))
                   .Append(',')
                   .Append(amount?.ToString(CultureInfo.InvariantCulture) ?? "")
                   .AppendLine();
        }

        // 1. Agrégation par Jour
        foreach (var group in orders.GroupBy(order => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(order.CreatedAt, zone).Date))
                                    .OrderBy(group => group.Key))
        {
            // Only days that have at least one order get a row. Empty days are not filled in.
            Row("day", group.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), group.Count(), group.Sum(order => order.CurrentTotal));
        }

        // 2. Agrégation par Mois
        foreach (var month in advanced.Monthly)
        {
            // Month rows come from the advanced analytics rather than from the filtered orders
            // above. A month flagged IsPartial is written with type "month_partial".
            Row(
                month.IsPartial ? "month_partial" : "month",
                month.Month.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                month.OrderCount,
                month.Total);
        }

        // 3. Agrégation par Jour de la semaine
        foreach (var group in orders.GroupBy(order => TimeZoneInfo.ConvertTime(order.CreatedAt, zone).DayOfWeek)
                                    .OrderBy(group => ((int)group.Key + 6) % 7))
        {
            // The sort key ((int)day + 6) % 7 puts Monday first and Sunday last: Monday 1 gives 0
            // and Sunday 0 gives 6.
            Row("weekday", culture.DateTimeFormat.GetDayName(group.Key), group.Count(), group.Sum(order => order.CurrentTotal));
        }

        // 4. Agrégation par Heure de la journée
        foreach (var group in orders.GroupBy(order => TimeZoneInfo.ConvertTime(order.CreatedAt, zone).Hour)
                                    .OrderBy(group => group.Key))
        {
            // The label is zero-padded, so hour 9 is written as "09:00". Hours with no orders are
            // omitted.
            Row("hour", $"{group.Key:00}:00", group.Count(), group.Sum(order => order.CurrentTotal));
        }

        // 5. Catalogue et bundles (si les produits actifs sont disponibles)
        if (currentProducts is not null && snapshot.HasProductLineItems)
        {
            var products = ShopifyCommercialAnalyticsService.CalculateProductSales(snapshot, days, currentProducts, 20);
            foreach (var row in products.BestSellers)
            {
                Row("product_line_estimate", $"{row.Title} · {row.Units} units", row.Orders, row.EstimatedLineSales);
            }
            foreach (var row in products.WithoutSales)
            {
                // Products without sales get an explicit 0 count and 0 amount, not an empty amount
                // cell.
                Row("active_product_no_sales", row.Title, 0, 0m);
            }
            foreach (var row in products.Collections)
            {
                Row("collection_multi_attribution_estimate", $"{row.Title} · {row.Units} units", row.Orders, row.EstimatedLineSales);
            }
            var bundles = ShopifyCommercialAnalyticsService.CalculateProductBundles(snapshot, days, currentProducts, 20);
            foreach (var row in bundles.Bundles)
            {
                // Pairs carry no amount, so their amount cell is left empty.
                Row("products_bought_together", row.ProductATitle + " + " + row.ProductBTitle, row.OrdersTogether, null);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Every text field is quoted and embedded quotes are doubled, so a"b becomes "a""b". Commas
    /// and line breaks inside a value stay within one field.
    /// </summary>
    private static string Csv(string value)
        => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
