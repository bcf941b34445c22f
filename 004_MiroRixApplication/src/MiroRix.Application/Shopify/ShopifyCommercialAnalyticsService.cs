/*
 * Computes shop sales analytics from one Shopify order snapshot: product pairs bought together,
 * per-product and per-collection sales, and monthly, weekday and hourly totals. Each of the three
 * static methods resolves the shop's time zone on its own, converts the retrieval instant to a
 * local calendar date, and clips a 7, 30 or 90 day window so it never starts before the first date
 * the snapshot covers. All three skip test orders, cancelled orders and orders created after
 * retrieval. Results carry the effective window and flags that tell callers when the window was
 * shortened or line-item data was incomplete. No state is shared between calls.
 */
namespace MiroRix.Application.Shopify;

public static class ShopifyCommercialAnalyticsService
{
    public static ShopifyProductBundleMetrics CalculateProductBundles(
        ShopifyCommercialSnapshot snapshot,
        int days,
        IReadOnlyList<ShopifyProduct> currentProducts,
        int limit = 20)
    {
        // Only 7, 30 or 90 days are accepted, and a bad value throws before the snapshot is
        // touched.
        if (days is not (7 or 30 or 90))
            throw new ArgumentOutOfRangeException(nameof(days));
        if (limit is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(limit));

        // FindSystemTimeZoneById throws if the snapshot's zone id is not known on the host, so the
        // whole calculation fails rather than falling back to UTC.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.TimeZone);
        var retrievalDate = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(snapshot.RetrievedAt, zone).Date);
        // The window includes the retrieval date: for days = 7 and a retrieval date of the 10th,
        // the start is the 4th, giving seven local days from the 4th to the 10th.
        var theoreticalStart = retrievalDate.AddDays(1 - days);
        // The later of the two starts wins, so a snapshot that begins after the theoretical start
        // shortens the window, and the result then reports coveredFrom != theoreticalStart.
        var coveredFrom = theoreticalStart > snapshot.CoveredFrom
            ? theoreticalStart : snapshot.CoveredFrom;
        // Pairs need product line items, so this returns an unavailable result with no rows and
        // the hidden-links flag cleared.
        if (!snapshot.HasProductLineItems)
            return new ShopifyProductBundleMetrics(
                false, [], coveredFrom, retrievalDate, coveredFrom != theoreticalStart, false);

        // CreatedAt is compared with RetrievedAt as an instant, but the lower bound uses the
        // order's local calendar date.
        var scope = snapshot.Orders
            .Where(order => !order.IsTest && !order.IsCancelled
                && order.CreatedAt <= snapshot.RetrievedAt
                && DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
                    order.CreatedAt, zone).Date) >= coveredFrom)
            .ToArray();
        // An order is counted here if its lines were truncated or any live line has no product id;
        // such orders are skipped in pairing below and only raise the final flag.
        var hiddenLinks = scope.Where(order => order.LineItemsIncomplete
            || (order.LineItems ?? []).Any(item => item.CurrentQuantity > 0
                && item.ProductId is null)).ToArray();
        // A key holds two product ids in ordinal order, because the lines are sorted before
        // pairing; (A,B) and (B,A) therefore share one entry.
        var pairs = new Dictionary<(string ProductA, string ProductB), (
            string TitleA, string TitleB, int OrdersTogether, int UnitsTogether)>();

        foreach (var order in scope.Where(order => !order.LineItemsIncomplete
            && !(order.LineItems ?? []).Any(item => item.CurrentQuantity > 0
                && item.ProductId is null)))
        {
            // Lines with zero current quantity are dropped, and repeated lines for one product
            // merge into a single entry whose units are summed and whose title comes from the
            // first line.
            var lines = (order.LineItems ?? [])
                .Where(item => item.CurrentQuantity > 0 && item.ProductId is not null)
                .GroupBy(item => item.ProductId!, StringComparer.Ordinal)
                .Select(group => (
                    ProductId: group.Key,
                    Title: group.First().Title,
                    Units: group.Sum(item => item.CurrentQuantity)))
                .OrderBy(item => item.ProductId, StringComparer.Ordinal)
                .ToArray();
            // Each unordered pair is counted once per order, so an order with three distinct
            // products adds one order to three pairs; units add both sides, so 2 of A with 1 of B
            // adds 3.
            for (var left = 0; left < lines.Length; left++)
                for (var right = left + 1; right < lines.Length; right++)
                {
                    var pair = (lines[left].ProductId, lines[right].ProductId);
                    // Titles are captured when a pair is first seen, and later orders do not
                    // change them.
                    if (!pairs.TryGetValue(pair, out var current))
                        current = (lines[left].Title, lines[right].Title, 0, 0);
                    pairs[pair] = (
                        current.TitleA, current.TitleB,
                        current.OrdersTogether + 1,
                        current.UnitsTogether + lines[left].Units + lines[right].Units);
                }
        }

        // Current catalogue titles replace titles taken from order lines; products with blank ids
        // are ignored, and for duplicate ids the first title wins.
        var names = currentProducts
            .Where(product => !string.IsNullOrWhiteSpace(product.Id))
            .GroupBy(product => product.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Title,
                StringComparer.Ordinal);
        // Rows rank by orders together, then units together, then the first product's title
        // without regard to case, and only the first limit rows are kept.
        var rows = pairs.Select(pair => new ShopifyProductBundleRow(
                pair.Key.ProductA,
                names.GetValueOrDefault(pair.Key.ProductA, pair.Value.TitleA),
                pair.Key.ProductB,
                names.GetValueOrDefault(pair.Key.ProductB, pair.Value.TitleB),
                pair.Value.OrdersTogether, pair.Value.UnitsTogether))
            .OrderByDescending(row => row.OrdersTogether)
            .ThenByDescending(row => row.UnitsTogether)
            .ThenBy(row => row.ProductATitle, StringComparer.OrdinalIgnoreCase)
            .Take(limit).ToArray();
        return new ShopifyProductBundleMetrics(true, rows, coveredFrom, retrievalDate,
            coveredFrom != theoreticalStart, hiddenLinks.Length != 0);
    }

    public static ShopifyProductSalesMetrics CalculateProductSales(
        ShopifyCommercialSnapshot snapshot,
        int days,
        IReadOnlyList<ShopifyProduct> currentProducts,
        int limit = 20)
    {
        if (days is not (7 or 30 or 90))
            throw new ArgumentOutOfRangeException(nameof(days));
        if (limit is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(limit));

        var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.TimeZone);
        var retrievedAt = TimeZoneInfo.ConvertTime(snapshot.RetrievedAt, zone);
        var retrievalDate = DateOnly.FromDateTime(retrievedAt.Date);
        var theoreticalStart = retrievalDate.AddDays(1 - days);
        var coveredFrom = theoreticalStart > snapshot.CoveredFrom
            ? theoreticalStart : snapshot.CoveredFrom;
        // Same window filter as for bundles, with an upper bound at the retrieval instant and a
        // lower bound on the local date.
        var eligible = snapshot.Orders.Where(order =>
            !order.IsTest
            && !order.IsCancelled
            && order.CreatedAt <= snapshot.RetrievedAt
            && DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(order.CreatedAt, zone).Date) >= coveredFrom).ToArray();
        // Lines without a product id stay in this set; they give no row but drive the
        // unmatched-product flag at the end.
        var lines = eligible.SelectMany(order => order.LineItems ?? [])
            .Where(item => item.CurrentQuantity > 0).ToArray();
        // A single live line in another currency aborts the whole calculation, since its amounts
        // would be summed with shop-currency amounts.
        if (lines.Any(item => item.CurrencyCode != snapshot.CurrencyCode))
            throw new InvalidDataException(
                "Les montants des articles ne sont pas tous dans la devise boutique.");

        var productsById = currentProducts
            .Where(product => !string.IsNullOrWhiteSpace(product.Id))
            .GroupBy(product => product.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(),
                StringComparer.Ordinal);
        // Estimated sales sum discounted unit price times current quantity; the order count is the
        // number of eligible orders with a live line for the product; the image is the first IMAGE
        // media's PreviewUrl, falling back to its Url. Rows rank by units, then sales.
        var rows = lines.Where(item => item.ProductId is not null)
            .GroupBy(item => item.ProductId!, StringComparer.Ordinal)
            .Select(group => new ShopifyProductSalesRow(
                group.Key,
                productsById.GetValueOrDefault(group.Key)?.Title ?? group.First().Title,
                group.Sum(item => item.CurrentQuantity),
                group.Sum(item => item.DiscountedUnitPrice * item.CurrentQuantity),
                eligible.Count(order => (order.LineItems ?? []).Any(item =>
                    item.ProductId == group.Key && item.CurrentQuantity > 0)),
                productsById.GetValueOrDefault(group.Key)?.Media.FirstOrDefault(
                    media => media.Kind == "IMAGE")?.PreviewUrl
                    ?? productsById.GetValueOrDefault(group.Key)?.Media.FirstOrDefault(
                        media => media.Kind == "IMAGE")?.Url))
            .OrderByDescending(row => row.Units).ThenByDescending(row => row.EstimatedLineSales)
            .Take(limit).ToArray();
        // Every line is credited to each collection of its product, so a product in two
        // collections counts in both. Lines for products missing from the catalogue are left out.
        // Rows rank by sales, then units.
        var collectionRows = lines.Where(item => item.ProductId is not null
                && productsById.ContainsKey(item.ProductId))
            .SelectMany(item => productsById[item.ProductId!].Collections
                .Select(collection => (Line: item, Collection: collection)))
            .GroupBy(pair => pair.Collection.Id, StringComparer.Ordinal)
            .Select(group => new ShopifyCollectionSalesRow(group.Key,
                group.First().Collection.Title,
                group.Sum(pair => pair.Line.CurrentQuantity),
                group.Sum(pair => pair.Line.DiscountedUnitPrice * pair.Line.CurrentQuantity),
                eligible.Count(order => (order.LineItems ?? []).Any(item =>
                    item.CurrentQuantity > 0 && item.ProductId is not null
                    && productsById.TryGetValue(item.ProductId, out var product)
                    && product.Collections.Any(collection => collection.Id == group.Key)))))
            .OrderByDescending(row => row.EstimatedLineSales)
            .ThenByDescending(row => row.Units)
            .Take(limit).ToArray();
        // Here only truncated line lists count as hidden; lines without a product id do not set
        // this flag.
        var hiddenLinks = eligible.Any(order => order.LineItemsIncomplete);
        var nonBestsellerRows = Array.Empty<ShopifyProductSalesRow>();
        // Unsold products are listed only when every line is visible, so a sale in missing lines
        // cannot make a product look unsold.
        if (snapshot.HasProductLineItems && !hiddenLinks)
        {
            var soldIds = lines.Where(item => item.ProductId is not null)
                .Select(item => item.ProductId!).ToHashSet(StringComparer.Ordinal);
            // Active catalogue products with no live line in the window, in catalogue order and
            // capped at limit, with zero units, sales and orders.
            nonBestsellerRows = currentProducts
                .Where(product => product.Status == "ACTIVE" && !soldIds.Contains(product.Id))
                .Select(product => new ShopifyProductSalesRow(product.Id, product.Title,
                    0, decimal.Zero, 0,
                    product.Media.FirstOrDefault(m => m.Kind == "IMAGE")?.PreviewUrl
                        ?? product.Media.FirstOrDefault(m => m.Kind == "IMAGE")?.Url))
                .Take(limit).ToArray();
        }
        // The last two flags report a line whose product is unknown or has no id, and a sold
        // product whose Collections list is marked as having more entries.
        return new ShopifyProductSalesMetrics(rows, nonBestsellerRows, collectionRows,
            coveredFrom, retrievalDate, coveredFrom != theoreticalStart, hiddenLinks,
            lines.Any(item => item.ProductId is null || !productsById.ContainsKey(item.ProductId)),
            lines.Any(item => item.ProductId is not null
                && productsById.TryGetValue(item.ProductId, out var product)
                && product.CollectionsHasMore));
    }

    public static ShopifyAdvancedCommercialMetrics CalculateAdvanced(
        ShopifyCommercialSnapshot snapshot,
        int days)
    {
        if (days is not (7 or 30 or 90))
            throw new ArgumentOutOfRangeException(nameof(days));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.TimeZone);
        var retrievedAt = TimeZoneInfo.ConvertTime(snapshot.RetrievedAt, zone);
        var retrievalDate = DateOnly.FromDateTime(retrievedAt.Date);
        var theoreticalStart = retrievalDate.AddDays(1 - days);
        var coveredFrom = theoreticalStart > snapshot.CoveredFrom
            ? theoreticalStart : snapshot.CoveredFrom;
        // Unlike the other methods, orders are not clipped to the window here, so monthly history
        // can span the whole snapshot.
        var eligible = snapshot.Orders.Where(order =>
            !order.IsTest && !order.IsCancelled
            && order.CreatedAt <= snapshot.RetrievedAt).ToArray();
        // The currency check covers every eligible order, not only those inside the window.
        if (eligible.Any(order => order.CurrencyCode != snapshot.CurrencyCode))
            throw new InvalidDataException(
                "Les montants ne sont pas tous dans la devise boutique.");
        var localizedOrders = eligible.Select(order => new
        {
            Order = order,
            LocalTime = TimeZoneInfo.ConvertTime(order.CreatedAt, zone),
            LocalDate = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
                order.CreatedAt, zone).Date)
        }).ToArray();
        var completeOrders = localizedOrders.Where(order =>
            order.LocalDate >= snapshot.CoveredFrom)
            .Select(order => order.Order).ToArray();
        // Orders are grouped by the first day of their local month.
        var ordersByMonth = completeOrders
            .GroupBy(order => new DateOnly(TimeZoneInfo.ConvertTime(
                order.CreatedAt, zone).Year, TimeZoneInfo.ConvertTime(
                order.CreatedAt, zone).Month, 1))
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Every month from the first covered month through the retrieval month gets a row,
        // including empty ones. The first month is partial when coverage starts after the 1st, and
        // the last is always partial: coverage from 15 March with retrieval on 2 May gives March
        // (partial), April and May (partial).
        var firstMonth = new DateOnly(snapshot.CoveredFrom.Year, snapshot.CoveredFrom.Month, 1);
        var lastMonth = new DateOnly(retrievalDate.Year, retrievalDate.Month, 1);
        var months = new List<ShopifyMonthlySummary>();
        for (var month = firstMonth; month <= lastMonth; month = month.AddMonths(1))
        {
            var monthOrders = ordersByMonth.GetValueOrDefault(month) ?? [];
            months.Add(new ShopifyMonthlySummary(month,
                monthOrders.Sum(order => order.CurrentTotal),
                monthOrders.Length,
                month == firstMonth && snapshot.CoveredFrom > month || month == lastMonth));
        }
        // Weekday and hour buckets use only the clipped window.
        var periodOrders = localizedOrders.Where(order =>
            order.LocalDate >= coveredFrom).Select(order => order.Order).ToArray();
        // Bucket index follows DayOfWeek, so 0 is Sunday; all seven days are returned even with no
        // orders.
        var weekdays = Enumerable.Range(0, 7).Select(day =>
        {
            var selection = periodOrders.Where(order =>
                ((int)TimeZoneInfo.ConvertTime(order.CreatedAt, zone).DayOfWeek) == day)
                .ToArray();
            return new ShopifyTimeBucket(day, selection.Sum(order => order.CurrentTotal),
                selection.Length);
        }).ToArray();
        // Twenty-four buckets by local hour, each holding summed totals and an order count.
        var hours = Enumerable.Range(0, 24).Select(hour =>
        {
            var selection = periodOrders.Where(order =>
                TimeZoneInfo.ConvertTime(order.CreatedAt, zone).Hour == hour).ToArray();
            return new ShopifyTimeBucket(hour, selection.Sum(order => order.CurrentTotal),
                selection.Length);
        }).ToArray();
        // Unlike the other results, this one also returns the theoretical start alongside the
        // effective one.
        return new ShopifyAdvancedCommercialMetrics(months, weekdays, hours, coveredFrom,
            theoreticalStart, retrievalDate, coveredFrom != theoreticalStart);
    }
}
