/*
 * Loads the customers of the active shop into an observable list of rows, works out whether the
 * saved Etsy session lacks the transactions_r scope, and saves a row's notes back through the
 * customer repository. The constructor starts LoadAsync without awaiting it, so Customers and
 * StatusMessage fill in only once the repository calls complete.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Application.Etsy;

namespace MiroRix.Desktop.ViewModels;

public partial class CustomersViewModel : ViewModelBase
{
    private readonly ICustomerRepository _customers;
    private readonly IListingRepository _listings;
    private readonly AppNavigator _navigator;
    private readonly IEtsySessionStore? _sessions;
    [ObservableProperty] private string? statusMessage = "";
    [ObservableProperty] private bool needsReconnect;

    public ObservableCollection<CustomerRowVm> Customers { get; } = new();

    public CustomersViewModel(ICustomerRepository customers, IListingRepository listings, AppNavigator navigator, IEtsySessionStore? sessions = null)
    {
        _customers = customers;
        _listings = listings;
        _navigator = navigator;
        _sessions = sessions;
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var shop = await _listings.GetActiveShopAsync();
        // The list is cleared before refilling; with no active shop it stays empty and the status
        // falls through to the sync hint.
        Customers.Clear();
        if (shop is not null)
        {
            var all = await _customers.GetCustomersAsync(shop.Id);
            foreach (var customer in all)
            {
                Customers.Add(new CustomerRowVm
                {
                    Id = customer.Id,
                    DisplayName = customer.DisplayName ?? "Acheteur inconnu",
                    TotalOrders = customer.TotalOrders,
                    Notes = customer.PrivateNotes,
                });
            }
        }
        // Without a session store the session is null, which leaves NeedsReconnect false.
        var session = _sessions is null ? null : await _sessions.LoadAsync();
        // True only for a session with a shop whose space-separated scopes lack transactions_r;
        // null scopes count as empty, so "listings_r shops_r" gives true.
        NeedsReconnect = session?.Shop is not null
            && !(session.Scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Contains("transactions_r");
        StatusMessage = Customers.Count == 0
            ? "Aucun client synchronisé pour l'instant : synchronisez vos commandes (page Commandes) pour les voir apparaître ici."
            : $"{Customers.Count} client(s).";
    }

    [RelayCommand]
    private void GoToSynchronisation() => _navigator.OpenEtsyConnection();

    [RelayCommand]
    private async Task SaveNotesAsync(CustomerRowVm? row)
    {
        // A null command parameter does nothing.
        if (row is null) return;
        await _customers.UpdateNotesAsync(row.Id, row.Notes);
        StatusMessage = $"Notes enregistrées pour « {row.DisplayName} ».";
    }
}
