/*
 * Describes the bulk listing actions a user can choose. Each entry pairs an action type with a
 * label and flags telling which inputs it needs: one text, two texts or a number. One static list
 * holds the seven options in a fixed order.
 */
using MiroRix.Application.Listings;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Models;

public class BulkActionOption
{
    public required BulkActionType Type { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Caption for the first text input. The two price actions never set it, so they keep this
    /// default.
    /// </summary>
    public string Text1Label { get; init; } = "Valeur";
    public bool NeedsText1 { get; init; }
    public bool NeedsText2 { get; init; }
    public bool NeedsNumber { get; init; }

    /// <summary>
    /// ReplaceInTitle alone needs both texts, and its first caption covers the pair.
    /// </summary>
    public static readonly List<BulkActionOption> All =
    [
        new() { Type=BulkActionType.AddTag,                Label="Ajouter un tag",                        NeedsText1=true, Text1Label="Tag à ajouter" },
        new() { Type=BulkActionType.RemoveTag,             Label="Supprimer un tag",                      NeedsText1=true, Text1Label="Tag à supprimer" },
        new() { Type=BulkActionType.PrefixTitle,           Label="Préfixer le titre",                     NeedsText1=true, Text1Label="Préfixe" },
        new() { Type=BulkActionType.SuffixTitle,           Label="Suffixer le titre",                     NeedsText1=true, Text1Label="Suffixe" },
        new() { Type=BulkActionType.ReplaceInTitle,        Label="Remplacer du texte dans le titre",      NeedsText1=true, NeedsText2=true, Text1Label="Texte à remplacer (→ remplacement)" },
        new() { Type=BulkActionType.PriceChangePercent,    Label="Changer le prix (%)",                   NeedsNumber=true },
        new() { Type=BulkActionType.PriceChangeFixed,      Label="Changer le prix (montant fixe)",        NeedsNumber=true }
    ];
}
