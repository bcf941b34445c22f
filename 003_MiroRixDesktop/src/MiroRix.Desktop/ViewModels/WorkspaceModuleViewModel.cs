/*
 * Provides the shared list-and-editor logic for workspace modules that keep items of type T in one
 * named store collection and may link them to a stored listing. InitializeAsync fills the listing
 * picker from the repository, then loads the items from the store. Saves and deletes rewrite the
 * whole collection before updating Items. Derived classes supply item identity and editor loading,
 * and get ItemsUpdated after each change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public record WorkspaceListingChoice(int? Id, string Title, decimal Price = 0, string Currency = "EUR", string? Source = null) {
    /// <summary>
    /// Entries with no id show their title translated; the others prefix their source when one is
    /// set, giving for example "Etsy · Mug".
    /// </summary>
    public override string ToString() => Id is null ? UiText.Translate(Title) : Source is null ? Title : $"{Source} · {Title}";
}

public abstract partial class WorkspaceModuleViewModel<T> : ViewModelBase where T : class {
    private T? _selectedItem;
    [ObservableProperty] private WorkspaceListingChoice? _selectedListing;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isBusy;

    protected WorkspaceModuleViewModel(IWorkspaceStore store, string collection, IListingRepository repository, IDialogService dialog, AppNavigator navigator) {
        Store = store; _collection = collection; Repository = repository; _dialog = dialog; Navigator = navigator;
    }
    protected readonly IWorkspaceStore Store; private readonly string _collection; private readonly IDialogService _dialog;
    protected readonly IListingRepository Repository; protected readonly AppNavigator Navigator;
    public Task Initialization { get; protected set; } = Task.CompletedTask;
    public ObservableCollection<T> Items { get; } = [];
    /// <summary>
    /// The null-id placeholder sits at index 0 and is the fallback of SelectListing and
    /// InitializeAsync, so it must stay first.
    /// </summary>
    public ObservableCollection<WorkspaceListingChoice> ListingChoices { get; } = [new(null, "Sans annonce liée")];
    /// <summary>
    /// The editor reloads only when the selection actually changes; New calls LoadEditor itself
    /// because the selection may already be null.
    /// </summary>
    public T? SelectedItem { get => _selectedItem; set { if (SetProperty(ref _selectedItem, value)) LoadEditor(value); } }
    protected abstract Guid ItemId(T item); protected abstract void LoadEditor(T? item);
    protected virtual void ItemsUpdated() { }
    protected void SelectListing(int? id) => SelectedListing = ListingChoices.FirstOrDefault(l => l.Id == id) ?? ListingChoices[0];
    protected async Task InitializeAsync() => await RunAsync(async () => {
        foreach (var listing in await Repository.GetAllStoredAsync()) ListingChoices.Add(new(listing.Id, listing.Title, listing.Price, listing.Currency, listing.RemoteId is null ? "Local" : "Etsy"));
        SelectedListing = ListingChoices[0];
        foreach (var item in await Store.LoadAsync<T>(_collection)) Items.Add(item);
        ItemsUpdated();
        StatusMessage = Items.Count == 0 ? "Prêt. Créez votre premier élément." : $"{Items.Count} élément(s) chargé(s).";
    });
    /// <summary>
    /// A call made while busy returns at once and is dropped, not queued. Argument and data errors
    /// show their own message, while IO errors and all other failures show fixed texts. IsBusy
    /// clears in finally.
    /// </summary>
    protected async Task RunAsync(Func<Task> action) { if (IsBusy) return; IsBusy = true; try { await action(); } catch (Exception ex) when (ex is ArgumentException or InvalidDataException) { StatusMessage = ex.Message; } catch (IOException) { StatusMessage = "Le fichier local est indisponible. Vos saisies sont conservées ; réessayez."; } catch { StatusMessage = "L’opération n’a pas abouti. Vos saisies sont conservées."; } finally { IsBusy = false; } }
    protected async Task SaveItemAsync(T item) {
        // Items are matched by ItemId, replacing the match or appending. The store is written
        // before Items is rebuilt, so a failed save leaves the list as it was.
        var next = Items.ToList(); var index = next.FindIndex(x => ItemId(x) == ItemId(item));
        if (index < 0) next.Add(item); else next[index] = item;
        await Store.SaveAsync(_collection, next); Items.Clear(); foreach (var i in next) Items.Add(i); SelectedItem = item; ItemsUpdated(); StatusMessage = "Enregistré sur cet ordinateur.";
    }
    [RelayCommand] private void New() { SelectedItem = null; LoadEditor(null); StatusMessage = "Nouvel élément."; }
    [RelayCommand] private async Task DeleteAsync() {
        var selected = SelectedItem;
        if (selected is null || IsBusy) return;
        if (!await _dialog.ConfirmAsync("Supprimer cet élément ?", "Cette suppression concerne uniquement cet élément local.", "Supprimer", true)) return;
        await RunAsync(async () => { var next = Items.Where(i => ItemId(i) != ItemId(selected)).ToList(); await Store.SaveAsync(_collection, next); Items.Remove(selected); SelectedItem = null; ItemsUpdated(); StatusMessage = "Élément supprimé."; });
    }
    /// <summary>
    /// The placeholder has no id, so choosing it makes this do nothing.
    /// </summary>
    [RelayCommand] private void OpenListing() { if (SelectedListing?.Id is int id) Navigator.OpenListingEditor(id); }
}
