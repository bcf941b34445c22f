namespace MiroRix.Desktop.Models;

/// <summary>
/// IsFailed and IsUnknown are never both true; Passed is ignored for unknown items.
/// </summary>
public class SeoChecklistItemVm
{
    public required string Label   { get; init; }
    public required bool   Passed  { get; init; }
    public string Help             { get; init; } = "";
    /// <summary>Faux = critère non évaluable (donnée absente) : nuance visuelle, pas d'échec.</summary>
    public bool IsEvaluated        { get; init; } = true;
    /// <summary>True si le critère est évalué et en échec.</summary>
    public bool IsFailed           => IsEvaluated && !Passed;
    /// <summary>True si le critère n'est pas évaluable.</summary>
    public bool IsUnknown          => !IsEvaluated;
}
