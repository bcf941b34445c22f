/*
 * Holds a named tag set with a folder, favorite flag and notes as an immutable record with
 * ready-made display strings.
 */
namespace MiroRix.Application.Workspace;

/// <summary>A reusable, fully editable collection of tags with notes.</summary>
public record TagCollection
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public bool Favorite { get; init; }
    public List<string> Tags { get; init; } = [];
    public string Notes { get; init; } = "";

    /// <summary>
    /// The tag count is shown out of 13. For example, a favorite "Gifts" with 5 tags reads "★ Gifts
    /// · 5/13".
    /// </summary>
    public string Display => $"{(Favorite ? "★ " : "")}{Name} · {Tags.Count}/13";
    public string FolderDisplay => string.IsNullOrWhiteSpace(Folder) ? "Sans dossier" : Folder;
}
