/*
 * Lists the competitor shops tracked for the active shop, or for a default one, each with its
 * stored public listings, and runs a discovery search that refreshes the list. After a search the
 * status line shows either the discovery counts or an error message, and the rows are reloaded
 * from the repository. The first load starts from the constructor without being awaited.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Etsy;
using MiroRix.Desktop.Models;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

/// <summary>
/// Competitor tracking screen. Deliberately thin: the discovery of competitors
/// is delegated to the discovery service, the tracked shops come from the repository.
/// </summary>
public partial class CompetitorsViewModel : ViewModelBase
{
    private readonly ICompetitorRepository _repository;
    private readonly IListingRepository _listings;
    private readonly CompetitorDiscoveryService _discovery;

    public ObservableCollection<CompetitorRowVm> Competitors { get; } = new();

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "";

    public CompetitorsViewModel(
        ICompetitorRepository repository,
        IListingRepository listings,
        CompetitorDiscoveryService discovery)
    {
        _repository = repository;
        _listings = listings;
        _discovery = discovery;
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // When no active shop is returned, GetOrCreateDefaultShopAsync supplies one, so
        // competitors are looked up even before a shop has been made active.
        var shop = await _listings.GetActiveShopAsync() ?? await _listings.GetOrCreateDefaultShopAsync();
        var competitors = await _repository.GetAllAsync(shop.Id);

        Competitors.Clear();
        foreach (var competitor in competitors)
        {
            var row = new CompetitorRowVm
            {
                Id = competitor.Id,
                ShopName = competitor.CompetitorShopName,
                ListingsCount = competitor.PublicListingsCount ?? 0
            };

            // One listings query per competitor, awaited one after another before the row is
            // added.
            var listings = await _repository.GetListingsAsync(competitor.Id);
            foreach (var l in listings)
            {
                row.Listings.Add(new CompetitorListingRowVm
                {
                    Title = l.Title,
                    Price = l.Price,
                    EtsyListingId = l.EtsyListingId
                });
            }

            Competitors.Add(row);
        }

        // A default text is written only when the status is empty, so the search summary set just
        // before a reload stays visible.
        if (string.IsNullOrEmpty(StatusMessage))
        {
            StatusMessage = Competitors.Count == 0
                ? "Aucun concurrent suivi encore : lancez une recherche."
                : $"{Competitors.Count} boutique(s) concurrente(s) suivie(s).";
        }
    }

    private bool CanSearch() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _discovery.DiscoverAsync();
            StatusMessage = $"{result.CompetitorsFound} boutique(s) concurrente(s) trouvée(s), "
                          + $"{result.ListingsFound} annonce(s) publique(s) au total.";
            // The reload runs only after a successful discovery, and because StatusMessage is
            // already set, LoadAsync keeps the summary.
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            StatusMessage = ex.Message;
        }
        catch (EtsyGatewayException ex)
        {
            StatusMessage = ex.Message;
        }
        catch
        {
            StatusMessage = "La recherche de concurrents n'a pas abouti.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
