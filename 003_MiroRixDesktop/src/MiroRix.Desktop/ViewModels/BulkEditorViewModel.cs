/*
 * Loads every listing from the repository into selectable rows and lets the user pick an action
 * and fill in its values. It then sends the selected ids, with an action built from those values,
 * to the bulk edit service: first for a preview, then for the real change. A selection requested
 * by SelectListings is kept in a set and reapplied after each reload, so it holds whether it
 * arrives before or after the constructor's unawaited load fills the rows. Preview and apply both
 * stop early on an empty selection or a missing required value, and a successful apply reloads the
 * rows, which also clears the preview.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Listings;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

/// <summary>
/// VM of the bulk editor. Selection of listings, action choice, preview
/// (before/after) then application — the preview and the mutations go through the BulkEdit service.
/// </summary>
public partial class BulkEditorViewModel : ViewModelBase
{
    private readonly IListingRepository _listingRepository;
    private readonly BulkEditService _bulkEditService;
    private readonly AppNavigator _navigator;
    /// <summary>
    /// Stays null until SelectListings is called and is kept across reloads, so each rebuild of the
    /// rows resets the ticks to this set.
    /// </summary>
    private HashSet<int>? _requestedSelection;

    public ObservableCollection<SelectableListingRowVm> Rows { get; } = [];
    public ObservableCollection<BulkEditPreviewItem> Preview { get; } = [];
    public List<BulkActionOption> Actions { get; } = BulkActionOption.All;

    [ObservableProperty]
    public partial BulkActionOption SelectedAction { get; set; }

    [ObservableProperty]
    public partial string Text1 { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Text2 { get; set; } = string.Empty;

    [ObservableProperty]
    public partial decimal NumberValue { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>Preselects a set of listings (entry from the inventory toolbar).</summary>
    public void SelectListings(int[] ids)
    {
        // Stored as well as applied, because the rows may still be empty if the load started by
        // the constructor has not finished yet.
        _requestedSelection = ids.ToHashSet();
        foreach (var row in Rows)
        {
            row.IsSelected = _requestedSelection.Contains(row.Row.Id);
        }

        // SelectedCount is computed on demand, so bindings only see the new count through this
        // explicit notification.
        OnPropertyChanged(nameof(SelectedCount));
    }

    /// <summary>Number of selected listings — drives the "apply" state.</summary>
    public int SelectedCount => Rows.Count(r => r.IsSelected);

    public BulkEditorViewModel(IListingRepository listingRepository, BulkEditService bulkEditService, AppNavigator navigator)
    {
        _listingRepository = listingRepository;
        _bulkEditService = bulkEditService;
        _navigator = navigator;
        SelectedAction = Actions[0];
        // The load is started but not awaited, so the constructor returns before any row exists
        // and exceptions from the load are not observed here.
        _ = ReloadAsync();
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        var listings = await _listingRepository.GetAllAsync();
        Rows.Clear();
        foreach (var listing in listings)
        {
            // One tag query per listing, awaited in turn; only the count is kept on the row.
            var tagCount = (await _listingRepository.GetTagsAsync(listing.Id)).Count;
            Rows.Add(new SelectableListingRowVm(new ListingRowVm
            {
                Id = listing.Id,
                Title = listing.Title,
                Price = listing.Price,
                Currency = listing.Currency,
                Quantity = listing.Quantity,
                State = listing.State,
                TagsCount = tagCount,
                Score = listing.SeoScore
            }));
        }

        // For example, SelectListings([3, 7]) called before the load ends leaves rows 3 and 7
        // ticked once the rows are rebuilt here.
        if (_requestedSelection is not null)
        {
            foreach (var row in Rows)
            {
                row.IsSelected = _requestedSelection.Contains(row.Row.Id);
            }
        }

        OnPropertyChanged(nameof(SelectedCount));
        // The previous preview is cleared, since it may describe values from before the reload.
        Preview.Clear();
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        var ids = Rows.Where(r => r.IsSelected).Select(r => r.Row.Id).ToList();
        if (ids.Count == 0)
        {
            StatusMessage = "Sélectionnez au moins une annonce.";
            return;
        }

        if (MissingValue()) return;

        var action = BuildAction();
        // The service may return fewer items than ids sent, for example 2 of 5, which the status
        // line reports as "2 … sur 5".
        var result = await _bulkEditService.PreviewAsync(ids, action);
        Preview.Clear();
        foreach (var item in result)
        {
            Preview.Add(item);
        }

        StatusMessage = $"{result.Count} annonce(s) seront modifiées sur {ids.Count} sélectionnée(s).";
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        var ids = Rows.Where(r => r.IsSelected).Select(r => r.Row.Id).ToList();
        if (ids.Count == 0)
        {
            StatusMessage = "Sélectionnez au moins une annonce.";
            return;
        }

        if (MissingValue()) return;

        IsBusy = true;
        try
        {
            var action = BuildAction();
            var applied = await _bulkEditService.ApplyAsync(ids, action);
            StatusMessage = $"{applied} annonce(s) modifiée(s). Chaque changement est tracé dans l'historique.";
            // Reloading shows the changed values and clears the preview; if ApplyAsync throws,
            // this is skipped, and the finally block still resets IsBusy.
            await ReloadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Back() => _navigator.GoBackToListings();

    /// <summary>Refuses an action whose value is empty (a text) or zero (a price change), naming the field.</summary>
    private bool MissingValue()
    {
        // Returns true when the action needs the first text and it is blank or whitespace, or
        // needs a number and it is exactly 0; in both cases the message uses Text1Label.
        if (!(SelectedAction.NeedsText1 && string.IsNullOrWhiteSpace(Text1)) && !(SelectedAction.NeedsNumber && NumberValue == 0)) return false;
        StatusMessage = $"Renseignez « {SelectedAction.Text1Label} ».";
        return true;
    }

    private BulkAction BuildAction()
    {
        // Values the chosen action does not use are sent as null, so input left over from another
        // action is not passed on.
        return new BulkAction(
            SelectedAction.Type,
            SelectedAction.NeedsText1 ? Text1 : null,
            SelectedAction.NeedsText2 ? Text2 : null,
            SelectedAction.NeedsNumber ? NumberValue : null);
    }
}
