namespace MiroRix.Application.Shopify;

/// <summary>
/// Aggregated views of the store as a storefront visitor sees it. Backs the dashboard's
/// Today / This week / This month / This year / Since opening cards, which show
/// the sessions and unique visitors for each period.
/// </summary>
public sealed record ShopifyLiveViewSnapshot(
    DateOnly ShopOpenedOn,
    DateOnly LifetimeCoverageFrom,
    DateOnly Today,
    ShopifyLiveViewCounts TodayCounts,
    ShopifyLiveViewCounts WeekCounts,
    ShopifyLiveViewCounts MonthCounts,
    ShopifyLiveViewCounts YearCounts,
    ShopifyLiveViewCounts SinceOpeningCounts,
    string TimeZoneId,
    DateTimeOffset RetrievedAt)
{
    /// <summary>Sessions + visitors by country for today.</summary>
    public IReadOnlyList<ShopifyTrafficCountry> TodayCountries { get; init; }

    /// <summary>Sessions + visitors by country for the week.</summary>
    public IReadOnlyList<ShopifyTrafficCountry> WeekCountries { get; init; }

    /// <summary>Sessions + visitors by country for the month.</summary>
    public IReadOnlyList<ShopifyTrafficCountry> MonthCountries { get; init; }

    /// <summary>Sessions + visitors by country for the year.</summary>
    public IReadOnlyList<ShopifyTrafficCountry> YearCountries { get; init; }
}
