/*
 * SEO audit result for a listing: a required Score, optional quality and coverage figures, and a
 * suggestion list.
 */
namespace MiroRix.Domain.Entities;

public class SeoAudit : BaseEntity
{
    public int ListingId { get; set; }
    public int Score { get; set; }
    public string ScoreLabel { get; set; } = "Score SEO Studio";
    public int? QualityScore { get; set; }
    public int? SeoCoverage { get; set; }
    public int? QualityCoverage { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new audit never has null suggestions.
    /// </summary>
    public List<SeoSuggestion> Suggestions { get; set; } = [];
}
