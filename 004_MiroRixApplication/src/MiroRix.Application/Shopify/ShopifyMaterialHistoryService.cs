/*
 * Sums restocks and usage for one material over the last 7, 30 or 90 days or over all history, and
 * groups the window's movements into daily, Monday-start weekly (90 days) or monthly (all history)
 * buckets. Past stock levels are rebuilt backwards from current stock by subtracting the deltas
 * that came later.
 */
namespace MiroRix.Application.Shopify;

/// <summary>Computes the bucketed restock/usage signal for one raw material (last 7/30/90 days or all loaded history).</summary>
/// <remarks>days==null is "all" history: the chart covers only the movement log that still exists — purged logs naturally leave a gap.</remarks>
public static class ShopifyMaterialHistoryService
{
    public static ShopifyMaterialHistorySummary Calculate(ShopifyMaterialsSnapshot snapshot, string materialId, int? days, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(zone);
        if (days is not (null or 7 or 30 or 90)) throw new ArgumentOutOfRangeException(nameof(days));
        var material = snapshot.Materials.SingleOrDefault(item => item.Id == materialId) ?? throw new ArgumentException("Matière première inconnue.", nameof(materialId));
        // Movements dated after now are ignored, and the ascending order makes FirstOrDefault the
        // earliest movement.
        var movements = snapshot.Movements.Where(item => item.MaterialId == materialId && item.CreatedAt <= now).OrderBy(item => item.CreatedAt).ToArray();
        var since = material.CreatedAt ?? movements.FirstOrDefault()?.CreatedAt;
        if (since is null) return new(false, true, null, null, 0m, 0m, material.Stock, []);
        var start = days is int count ? now.AddDays(-count) : since.Value;
        // Without a creation date the log may be incomplete, so no starting stock is reported.
        // With a 7-day window and a first movement 3 days ago, since is after start and the flag
        // is set.
        var purged = material.CreatedAt is null && (days is null || since.Value > start);
        var from = start > since.Value ? start : since.Value;
        var windowMovements = movements.Where(item => item.CreatedAt >= from).ToArray();
        var startingStock = purged ? null as decimal? : material.Stock - windowMovements.Sum(item => item.QuantityDelta);
        DateOnly BucketStart(ShopifyMaterialMovement item)
        {
            var local = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(item.CreatedAt, zone).Date);
            // (DayOfWeek + 6) % 7 counts the days since Monday: Sunday gives 6 and Monday gives 0.
            return days == 90 ? local.AddDays(-(((int)local.DayOfWeek + 6) % 7)) : days is null ? new(local.Year, local.Month, 1) : local;
        }

        // Each bucket's stock is its closing level. With stock 10, a +5 bucket and then a -3
        // bucket, the first bucket shows 13 and the second shows 10.
        var buckets = windowMovements.GroupBy(BucketStart).OrderBy(group => group.Key).Select(group => new ShopifyMaterialHistoryBucket(group.Key,
            group.Where(item => item.QuantityDelta > 0).Sum(item => item.QuantityDelta), group.Where(item => item.QuantityDelta < 0).Sum(item => -item.QuantityDelta),
            material.Stock - windowMovements.Where(item => BucketStart(item) > group.Key).Sum(item => item.QuantityDelta), group.Count())).ToArray();
        return new(true, purged, from, startingStock, windowMovements.Where(item => item.QuantityDelta > 0).Sum(item => item.QuantityDelta),
            windowMovements.Where(item => item.QuantityDelta < 0).Sum(item => -item.QuantityDelta), material.Stock, buckets);
    }
}
