/*
 * Edits saved tag sets (TagCollection) for the workspace module and moves tags between those sets
 * and listings. The form fields are loaded by LoadEditor. TagsText is split and normalized by
 * ParseTags, which feeds the live preview, the count line and ValidatedTags. Validated sets are
 * saved through the base class, or written onto the selected listing through ListingEditService
 * after a confirmation. VisibleItems filters the library by Search and FavoritesOnly and is
 * refreshed each time either of them or the items change.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MiroRix.Application.Listings;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Services;

using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public partial class KeywordLibraryViewModel : WorkspaceModuleViewModel<TagCollection>
{
    private readonly ListingEditService _editor;
    private readonly IDialogService _dialog;
    public ObservableCollection<TagLengthPreview> TagPreviews { get; } = [];
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string folder = "";
    [ObservableProperty] private string tagsText = "";
    [ObservableProperty] private string notes = "";
    [ObservableProperty] private bool favorite;
    [ObservableProperty] private bool mergeTags = true;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool favoritesOnly;

    public KeywordLibraryViewModel(IWorkspaceStore store, IListingRepository repo, IDialogService dialog,
        AppNavigator navigator, ListingEditService editor) : base(store, "tag-collections", repo, dialog, navigator)
    {
        _editor = editor;
        _dialog = dialog;
        // A constructor can't await, so loading starts here and its task is kept in
        // Initialization.
        Initialization = InitializeAsync();
    }

    /// <summary>
    /// An empty Search matches every item. Matching ignores case and checks name, folder and all
    /// tags joined by spaces. Descending on the bool puts favorites first, then items sort by
    /// folder and name.
    /// </summary>
    public IEnumerable<TagCollection> VisibleItems => Items.Where(i => (!FavoritesOnly || i.Favorite) && $"{i.Name} {i.Folder} {string.Join(" ", i.Tags)}".Contains(Search, StringComparison.OrdinalIgnoreCase)).OrderByDescending(i => i.Favorite).ThenBy(i => i.Folder).ThenBy(i => i.Name);
    /// <summary>
    /// The count includes duplicates and overlong tags, so it can read above 13 before validation
    /// rejects the set.
    /// </summary>
    public string TagStatistics => $"{ParseTags().Count}/13 tags · 30 caractères maximum par tag";
    /// <summary>
    /// Commas and line breaks both separate tags, so "red mug, ,blue\r\n" splits into "red mug" and
    /// "blue". Entries that normalize to empty are dropped.
    /// </summary>
    private List<string> ParseTags() => TagsText.Split([',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(TagNormalizer.Normalize).Where(t => t.Length > 0).ToList();
    protected override void ItemsUpdated() => OnPropertyChanged(nameof(VisibleItems));
    protected override Guid ItemId(TagCollection item) => item.Id;
    protected override void LoadEditor(TagCollection? item)
    {
        Name = item?.Name ?? "";
        Folder = item?.Folder ?? "";
        Favorite = item?.Favorite ?? false;
        // Tags are joined with ", " so ParseTags reads back the same list.
        TagsText = string.Join(", ", item?.Tags ?? []);
        Notes = item?.Notes ?? "";
    }
    private List<string> ValidatedTags()
    {
        var tags = ParseTags();
        // A set must hold 1 to 13 tags, and an empty form is rejected.
        if (tags.Count is > 13 or 0) throw new ArgumentException("Saisissez entre 1 et 13 tags.");
        if (tags.Any(t => t.Length > TagNormalizer.MaxLength)) throw new ArgumentException("Un tag dépasse 30 caractères. Raccourcissez les tags rouges.");
        // Duplicates are compared ignoring case, so "Mug" and "mug" fail together.
        if (tags.Distinct(StringComparer.OrdinalIgnoreCase).Count() != tags.Count) throw new ArgumentException("Retirez les doublons de tags affichés en rouge.");
        return tags;
    }
    [RelayCommand] private Task SaveAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Nommez ce jeu de tags.");
        // The selected item's Id is reused so saving overwrites it, and a new Guid is made only
        // when nothing is selected. Name and Folder are trimmed, but Notes is stored as typed.
        await SaveItemAsync(new TagCollection { Id = SelectedItem?.Id ?? Guid.NewGuid(), Name = Name.Trim(), Folder = Folder.Trim(), Tags = ValidatedTags(), Favorite = Favorite, Notes = Notes });
    });
    [RelayCommand] private Task ImportListingTagsAsync() => RunAsync(async () =>
    {
        var id = SelectedListing?.Id ?? throw new ArgumentException("Sélectionnez une annonce.");
        var tags = await Repository.GetTagsAsync(id);
        TagsText = string.Join(", ", tags.Select(t => t.Value));
        // Importing only fills the form and saves nothing. The listing title becomes the name only
        // when the user hasn't typed one.
        if (string.IsNullOrWhiteSpace(Name)) Name = SelectedListing.Title;
        StatusMessage = "Tags de l’annonce chargés dans le formulaire. Enregistrez pour créer votre jeu.";
    });
    [RelayCommand]
    private async Task ApplyToListingAsync()
    {
        // This guard runs outside RunAsync, so a missing selection only sets a message. The
        // pattern also covers a null listing.
        if (IsBusy || SelectedListing?.Id is not int id) { StatusMessage = "Sélectionnez une annonce."; return; }
        await RunAsync(async () =>
        {
            var tags = ValidatedTags();
            var listing = await Repository.GetByIdAsync(id) ?? throw new ArgumentException("Annonce introuvable.");
            if (MergeTags)
            {
                var existing = await Repository.GetTagsAsync(id);
                // Existing listing tags come first, followed by the set, and NormalizeMany runs
                // over the combined list.
                tags = TagNormalizer.NormalizeMany(existing.Select(t => t.Value).Concat(tags));
            }
            // The limit is checked again after merging, because 10 existing tags plus a valid
            // 5-tag set would give 15 if none overlap.
            if (tags.Count > 13) throw new ArgumentException("La fusion dépasserait 13 tags. Réduisez le jeu ou choisissez le remplacement.");
            // Declining returns without saving. Title, description, price and quantity are passed
            // back unchanged, so only the tags change.
            if (!await _dialog.ConfirmAsync("Appliquer ces tags ?", $"{tags.Count} tags seront enregistrés pour « {listing.Title} ». Mode : {(MergeTags ? "fusion" : "remplacement")}. L’historique de l’annonce conservera ce changement.", "Appliquer")) return;
            await _editor.SaveAsync(id, new ListingUpdateInput(listing.Title, listing.Description, listing.Price, listing.Quantity, tags), "bibliothèque de tags");
            StatusMessage = "Tags appliqués et score SEO recalculé.";
        });
    }
    partial void OnTagsTextChanged(string value)
    {
        var tags = ParseTags();
        // Counts are keyed ignoring case, so for "Mug, mug" both entries look up 2 and are flagged
        // red, like any tag over the maximum length.
        var counts = tags.GroupBy(t => t, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        TagPreviews.Clear();
        foreach (var tag in tags) TagPreviews.Add(new TagLengthPreview(tag, tag.Length, tag.Length > TagNormalizer.MaxLength || counts[tag] > 1));
        // TagStatistics is computed, so its change is raised here by hand.
        OnPropertyChanged(nameof(TagStatistics));
    }
    partial void OnSearchChanged(string value) => OnPropertyChanged(nameof(VisibleItems));
    partial void OnFavoritesOnlyChanged(bool value) => OnPropertyChanged(nameof(VisibleItems));
}
