/*
 * Synced listing with its text, price, currency, quantity, section and optional scores.
 */
namespace MiroRix.Domain.Entities;

public class Listing : SyncedEntity
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public string Currency { get; set; } = string.Empty;
    public int Quantity { get; set; }
    /// <summary>
    /// New objects start in the state "importe"; the property takes any string.
    /// </summary>
    public string State { get; set; } = "importe";
    public string? Materials { get; set; }
    public string? ExternalReference { get; set; }
    public string? SectionId { get; set; }
    /// <summary>
    /// Both scores stay null until something assigns them.
    /// </summary>
    public int? SeoScore { get; set; }
    public int? QualityScore { get; set; }
}
