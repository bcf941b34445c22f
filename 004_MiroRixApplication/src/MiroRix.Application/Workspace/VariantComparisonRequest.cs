/*
 * Describes a named before-and-after comparison for an optional listing, with a fresh Guid, empty
 * periods by default, and a label combining name and kind.
 */
using System;

namespace MiroRix.Application.Workspace;

public record VariantComparison
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public int? ListingId { get; init; }
    public string Kind { get; init; } = "Titre";
    public string Notes { get; init; } = "";
    public VariantPeriod Before { get; init; } = new();
    public VariantPeriod After { get; init; } = new();
    public string Display => Name + " · " + Kind;
}
