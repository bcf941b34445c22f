/*
 * Stores one keyword's research result: the keyword and its data source, plus optional metrics for
 * interest, trend, competition, listing count, median price and opportunity score.
 */
namespace MiroRix.Domain.Entities;

public class KeywordResearch : BaseEntity
{
    public string Keyword { get; set; } = string.Empty;
    public string DataSource { get; set; } = string.Empty;
    public string? InterestLevel { get; set; }
    public decimal? TrendPercent { get; set; }
    public string? CompetitionLevel { get; set; }
    public int? EtsyListingsCount { get; set; }
    public decimal? MedianPrice { get; set; }
    public int? OpportunityScore { get; set; }
}
