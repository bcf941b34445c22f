/*
 * Suggestion row whose Is flags compare Severity exactly and case-sensitively, so any other value
 * leaves all three false.
 */
namespace MiroRix.Desktop.Models;

public class SeoSuggestionVm
{
    public required string Category { get; init; }
    public required string Title    { get; init; }
    public required string Message  { get; init; }
    public required string Severity { get; init; }  // "error" | "warning" | "info"
    public bool IsError   => Severity == "error";
    public bool IsWarning => Severity == "warning";
    public bool IsInfo    => Severity == "info";
}
