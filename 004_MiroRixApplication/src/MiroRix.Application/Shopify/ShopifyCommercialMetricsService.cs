/*
 * Computes sales figures for a 7-, 30- or 90-day window, or the month to date, ending at the
 * snapshot's retrieval time in the shop's time zone. Test and cancelled orders are dropped. The
 * window is clipped to the snapshot's covered start and laid out as a daily series, with zero on
 * days that have no orders. It is compared with the same span one period earlier when that span is
 * fully covered.
 */
using System.IO;

namespace MiroRix.Application.Shopify;

/// <summary>Calcule les KPI commerciaux depuis un instantané des commandes.</summary>
public static class ShopifyCommercialMetricsService
{
    /// <summary>Convertit un jour d'affaires en départ UTC, ajusté aux changements d'heure.</summary>
    public static DateTimeOffset StartOfDay(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // A midnight skipped by a spring-forward jump is moved minute by minute to the first valid
        // local time.
        while (zone.IsInvalidTime(local))
            local = local.AddMinutes(1);
        // For an ambiguous fall-back time, the larger offset is taken, which gives the earlier of
        // the two UTC instants.
        var offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max() : zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }

    public static ShopifyCommercialMetrics Calculate(
        ShopifyCommercialSnapshot snapshot, int days, bool month = false)
    {
        if (days is not (7 or 30 or 90)) throw new ArgumentOutOfRangeException(nameof(days));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.TimeZone);
        var businessTime = TimeZoneInfo.ConvertTime(snapshot.RetrievedAt, zone);
        var end = DateOnly.FromDateTime(businessTime.Date);
        // With end on 10 March and days set to 7, start is 4 March, so the window holds seven days
        // including both ends.
        var start = month ? new DateOnly(end.Year, end.Month, 1) : end.AddDays(1 - days);

        DateOnly Day(ShopifyCommercialOrder order) =>
            DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(order.CreatedAt, zone).Date);
        bool InRange(ShopifyCommercialOrder o, DateOnly from, DateTimeOffset limit) =>
            Day(o) >= from && o.CreatedAt <= limit;

        var rows = snapshot.Orders.Where(o => !o.IsTest && !o.IsCancelled).ToArray();
        if (rows.Any(o => o.CurrencyCode != snapshot.CurrencyCode))
            throw new InvalidDataException("Les montants ne sont pas tous dans la devise boutique.");

        // When CoveredFrom is later than start, the window is cut short, and the result reports it
        // as partial.
        var covered = start > snapshot.CoveredFrom ? start : snapshot.CoveredFrom;
        var current = rows.Where(o => InRange(o, covered, snapshot.RetrievedAt)).ToArray();
        var byDay = current.GroupBy(Day).ToDictionary(g => g.Key, g => g.Sum(o => o.CurrentTotal));
        var series = new List<ShopifyDailyTotal>();
        for (var day = covered; day <= end; day = day.AddDays(1))
            series.Add(new(day, byDay.GetValueOrDefault(day)));
        var revenue = current.Sum(o => o.CurrentTotal);

        decimal? evolution = null;
        var previousStart = month ? start.AddMonths(-1) : start.AddDays(-days);
        // Evolution is computed only when both periods are fully covered. For a month, the
        // previous month must also contain the end day, so 31 March has no February comparison.
        if (covered == start && previousStart >= snapshot.CoveredFrom &&
            (!month || end.Day <= DateTime.DaysInMonth(previousStart.Year, previousStart.Month)))
        {
            var local = month
                ? new DateTime(previousStart.Year, previousStart.Month, end.Day).Add(businessTime.TimeOfDay)
                : businessTime.DateTime.AddDays(-days);
            var previousEnd = new DateTimeOffset(local, zone.GetUtcOffset(local));
            var previous = rows.Where(o => InRange(o, previousStart, previousEnd))
                .Sum(o => o.CurrentTotal);
            // A previous total of zero leaves evolution null. Math.Abs keeps an increase positive
            // even when the previous total is negative.
            if (previous != 0m) evolution = (revenue - previous) / Math.Abs(previous) * 100m;
        }
        return new ShopifyCommercialMetrics(revenue, current.Length, current.Sum(o => o.CurrentUnits),
            current.Length == 0 ? null : revenue / current.Length, evolution, start, covered, end,
            covered != start, series);
    }
}
