/*
 * One recorded change to a listing field, holding the old and new text values, their source and
 * time; CanRestore allows restoring only the five field names it lists, matched exactly.
 */
namespace MiroRix.Desktop.Models;

public class ListingVersionVm
{
    public required int Id { get; init; }

    public required int ListingId { get; init; }

    public required string ListingTitle { get; init; }

    public required string FieldName { get; init; }

    public string? OldValue { get; init; }

    public string? NewValue { get; init; }

    public required string ChangeSource { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public bool CanRestore => FieldName is "Titre" or "Description" or "Prix" or "Stock" or "Tags";
}
