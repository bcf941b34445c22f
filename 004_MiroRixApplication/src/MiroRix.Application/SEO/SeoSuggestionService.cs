/*
 * Holds result records for SEO suggestions and checklist items; Help defaults to empty and
 * IsEvaluated to true.
 */
namespace MiroRix.Application.SEO;

public record SeoSuggestionResult(string Category, string Message, string Severity);

public record SeoChecklistItemResult(string Label, bool Passed)
{
  public string Help { get; init; } = "";
  public bool IsEvaluated { get; init; } = true;
}
