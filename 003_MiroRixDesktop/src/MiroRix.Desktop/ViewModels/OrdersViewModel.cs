/*
 * Backs the orders screen: it reads the locally stored orders of the current shop into row view
 * models, then exposes filtering, sorting, paging, multi-selection, date-range metrics and Etsy
 * commands over them. Every reload goes through LoadLocalAsync, which runs LoadAsync behind a
 * one-slot semaphore. A reload starts at construction (exposed as Initialization), after
 * auto-refresh change events while the screen is active, and after a synchronization or shipment.
 * FilteredOrders is cached, so any change to its inputs must pass through RefreshList or
 * ResetPageAndRefresh. The _updatingSelection flag stops select-all and per-row selection updates
 * from re-entering each other.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using MiroRix.Desktop.Localization;
using MiroRix.Application.Etsy;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Etsy;

namespace MiroRix.Desktop.ViewModels;

public partial class OrdersViewModel : ViewModelBase
{
    /// <summary>
    /// Page size for the order list: _visibleOrderCount starts at this value, returns to it on
    /// every filter, sort or reload, and LoadMoreOrders grows it by this step.
    /// </summary>
    private const int OrdersPageSize = 100;
    /// <summary>
    /// Lets only one LoadAsync run at a time, so a reload after a sync or shipment waits for a
    /// running auto-refresh reload instead of interleaving its Clear and Add calls on Orders.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private readonly IOrderRepository _orders;
    private readonly ICustomerRepository _customers;
    private readonly IListingRepository _listings;
    private readonly AppNavigator _navigator;
    private readonly IEtsyGateway? _gateway;
    private readonly IEtsySessionStore? _sessions;
    private readonly EtsyOrderSync? _sync;
    /// <summary>
    /// Either injected or built in the constructor from gateway, session store and sync; while
    /// null, SynchronizeAsync does nothing.
    /// </summary>
    private readonly EtsyOrderSynchronization? _synchronization;
    private readonly EtsyOrderAutoRefresh? _autoRefresh;
    /// <summary>
    /// Set by Activate and cleared by Deactivate; the auto-refresh handlers ignore events while it
    /// is false.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Computed in LoadAsync from the stored session scopes and kept here so OnRefreshStatusChanged
    /// can combine it with the auto-refresh reconnect flag.
    /// </summary>
    private bool _readScopeMissing;
    /// <summary>
    /// Re-entrancy guard shared by RefreshSelection and OnIsAllOrdersSelectedChanged while one of
    /// them rewrites selection state.
    /// </summary>
    private bool _updatingSelection;
    private int _visibleOrderCount = OrdersPageSize;
    /// <summary>
    /// Null means stale; RefreshList clears it and the FilteredOrders getter rebuilds it.
    /// </summary>
    private List<OrderRowVm>? _filteredOrdersCache;
    private string? _selectedBulkAction;

    public Task Initialization { get; }
    public ObservableCollection<OrderRowVm> Orders { get; } = [];
    public List<OrderRowVm> FilteredOrders
    {
        get
        {
            // Changes to Orders or to row contents do not invalidate this cache by themselves;
            // callers must go through RefreshList.
            if (_filteredOrdersCache is not null) return _filteredOrdersCache;
            var rows = Orders.Where(MatchesFilter);
            // The sort is chosen by comparing the selected text with the localized labels, so any
            // other value, including null, falls back to newest first. Rows without CreatedAt
            // count as DateTimeOffset.MinValue: they come last in newest-first order and first in
            // oldest-first order.
            _filteredOrdersCache = SelectedSort == UiText.Get("orders_sort_amount")
                ? rows.OrderByDescending(row => row.TotalAmount).ToList()
                : SelectedSort == UiText.Get("orders_sort_oldest")
                ? rows.OrderBy(row => row.CreatedAt ?? DateTimeOffset.MinValue).ToList()
                : rows.OrderByDescending(row => row.CreatedAt ?? DateTimeOffset.MinValue).ToList();
            return _filteredOrdersCache;
        }
    }
    /// <summary>
    /// Builds a new list on every read from the first _visibleOrderCount filtered rows.
    /// </summary>
    public List<OrderRowVm> VisibleOrders => FilteredOrders.Take(_visibleOrderCount).ToList();
    public bool HasMoreOrders => FilteredOrders.Count > _visibleOrderCount;
    /// <summary>
    /// Example: with 250 filtered rows and 100 visible the label offers min(100, 150) = 100 more;
    /// with 200 visible it offers 50.
    /// </summary>
    public string LoadMoreOrdersLabel => string.Format(UiText.Get("orders_load_more"),
        Math.Min(OrdersPageSize, FilteredOrders.Count - _visibleOrderCount));
    /// <summary>
    /// Example: with 30 filtered rows and a page of 100, both values are 30.
    /// </summary>
    public string VisibleOrdersLabel => string.Format(UiText.Get("orders_visible_count"),
        Math.Min(_visibleOrderCount, FilteredOrders.Count), FilteredOrders.Count);
    /// <summary>
    /// IsInSelectedDateRange compares these entries by their text, not by their position.
    /// </summary>
    public ObservableCollection<string> DateRanges { get; } =
    [UiText.Get("orders_range_today"), UiText.Get("orders_range_month"), UiText.Get("m558ee1cbc1795c19"),
        UiText.Get("orders_range_year"), UiText.Get("orders_range_all")];
    public ObservableCollection<string> SortOptions { get; } =
    [UiText.Get("orders_sort_recent"), UiText.Get("orders_sort_oldest"), UiText.Get("orders_sort_amount")];
    public ObservableCollection<string> BulkActions { get; } =
    [UiText.Get("orders_action_sync"), UiText.Get("orders_action_clear")];
    /// <summary>
    /// Each option pairs a display label with a carrier code; CreateShipmentAsync sends the
    /// option's ApiValue to the gateway.
    /// </summary>
    public ObservableCollection<EtsyCarrierOption> Carriers { get; } =
    [
        new("Colissimo", "colissimo"), new("Chronopost", "chronopost-france"), new("Mondial Relay", "mondialrelay"),
        new("La Poste", "la-poste-colissimo"), new("DHL Express", "dhl"), new("DPD", "dpd"), new("GLS", "gls"),
        new("UPS", "ups"), new("FedEx", "fedex"), new("USPS", "usps"), new("Canada Post", "canada-post")
    ];

    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string StatusMessage { get; set; } = "";
    [ObservableProperty] public partial bool NeedsReconnect { get; set; }
    [ObservableProperty] public partial bool NeedsWriteReconnect { get; set; }
    [ObservableProperty] public partial bool IsAllOrdersSelected { get; set; }
    [ObservableProperty] public partial OrderRowVm? SelectedOrder { get; set; }
    [ObservableProperty] public partial string SearchText { get; set; } = "";
    /// <summary>
    /// Holds one of the codes matched in MatchesFilter; any other value shows every status.
    /// </summary>
    [ObservableProperty] public partial string StatusFilter { get; set; } = "ALL";
    [ObservableProperty] public partial string? SelectedDateRange { get; set; }
    [ObservableProperty] public partial string? SelectedSort { get; set; }

    /// <summary>
    /// Works as a one-shot command picker: picking an entry runs its action, then the property
    /// resets to null so the same entry can be picked again.
    /// </summary>
    public string? SelectedBulkAction
    {
        get => _selectedBulkAction;
        set
        {
            // SetProperty returns false when the value is unchanged; the null check also stops the
            // reset below from running an action.
            if (!SetProperty(ref _selectedBulkAction, value) || value is null) return;
            // The returned task is not awaited; SynchronizeAsync catches its own exceptions and
            // clears IsBusy in its finally block.
            if (value == UiText.Get("orders_action_sync")) SynchronizeAsync();
            else if (value == UiText.Get("orders_action_clear"))
                foreach (var row in Orders) row.IsSelected = false;
            // The field is written directly so the reset does not pass through SetProperty and
            // this setter again.
            _selectedBulkAction = null;
            OnPropertyChanged(nameof(SelectedBulkAction));
            RefreshSelection();
        }
    }

    public bool HasSelectedOrder => SelectedOrder is not null;
    public bool HasOrders => Orders.Count > 0;
    /// <summary>
    /// This and the counters below count all loaded orders, not just the filtered ones.
    /// </summary>
    public bool HasSelectedOrders => Orders.Any(row => row.IsSelected);
    public int SelectedOrdersCount => Orders.Count(row => row.IsSelected);
    public int OrdersTotal => Orders.Count;
    public int OrdersToPrepare => Orders.Count(row => row.IsToPrepare);
    public int OrdersShipped => Orders.Count(row => row.IsShipped);
    public int OrdersCancelled => Orders.Count(row => row.IsCanceled);
    public int OrdersInRange => Orders.Count(IsInSelectedDateRange);
    public int ItemsSoldInRange => Orders.Where(IsInSelectedDateRange).Sum(row => row.ItemCount);
    public decimal RevenueInRange => Orders.Where(IsInSelectedDateRange).Sum(row => row.TotalAmount);
    /// <summary>
    /// The currency comes from the first loaded order only. With no orders the currency is empty
    /// and Trim removes the trailing space. Example: 1234.5 with currency EUR gives the N2 form of
    /// 1234.50 followed by " EUR".
    /// </summary>
    public string RevenueInRangeDisplay =>
        (RevenueInRange.ToString("N2", CultureInfo.CurrentCulture) + " " + Orders.FirstOrDefault()?.Currency).Trim();
    public string OrdersInRangeLabel => string.Format(UiText.Get("orders_metric_orders"), SelectedDateRange);
    public string ItemsInRangeLabel => string.Format(UiText.Get("orders_metric_items"), SelectedDateRange);
    public string RevenueInRangeLabel => string.Format(UiText.Get("orders_metric_revenue"), SelectedDateRange);
    public bool IsFilterAll => StatusFilter == "ALL";
    public bool IsFilterPrepare => StatusFilter == "PREPARE";
    public bool IsFilterShipped => StatusFilter == "SHIPPED";
    public bool IsFilterCancelled => StatusFilter == "CANCELLED";
    /// <summary>
    /// Shipping needs a row that can ship, the write scope on the session, and both the gateway and
    /// the session store.
    /// </summary>
    public bool CanShipSelectedOrder => SelectedOrder?.CanShip == true && !NeedsWriteReconnect
        && _gateway is not null && _sessions is not null;

    public OrdersViewModel(IOrderRepository orders, ICustomerRepository customers, IListingRepository listings, AppNavigator navigator,
        IEtsyGateway? gateway = null, IEtsySessionStore? sessions = null, EtsyOrderSync? sync = null,
        EtsyOrderSynchronization? synchronization = null, EtsyOrderAutoRefresh? autoRefresh = null)
    {
        (_orders, _customers, _listings, _navigator, _gateway, _sessions, _sync, _autoRefresh) =
            (orders, customers, listings, navigator, gateway, sessions, sync, autoRefresh);
        // When no synchronization is injected, one is built only if gateway, session store and
        // sync are all present.
        _synchronization = synchronization ?? (gateway is not null && sessions is not null && sync is not null
            ? new EtsyOrderSynchronization(gateway, sessions, sync) : null);
        // Defaults are set before the first load, so metrics and sorting have a range and an order
        // to work with.
        SelectedDateRange = UiText.Get("orders_range_today");
        SelectedSort = UiText.Get("orders_sort_recent");
        // The first load starts here, and SynchronizeAsync awaits this task before it reloads.
        Initialization = LoadLocalAsync();
    }

    /// <summary>
    /// Does nothing on repeated calls, so the handlers are never subscribed twice; it also shows
    /// the current refresh status at once.
    /// </summary>
    public void Activate()
    {
        if (_active) return;
        _active = true;
        if (_autoRefresh is not null)
        {
            _autoRefresh.OrdersChanged += OnOrdersChanged;
            _autoRefresh.StatusChanged += OnRefreshStatusChanged;
            OnRefreshStatusChanged();
        }
    }

    public void Deactivate()
    {
        _active = false;
        if (_autoRefresh is not null)
        {
            _autoRefresh.OrdersChanged -= OnOrdersChanged;
            _autoRefresh.StatusChanged -= OnRefreshStatusChanged;
        }
    }

    /// <summary>
    /// Skipped while IsBusy so the messages of a running sync or shipment are not overwritten. An
    /// error text from auto-refresh wins over the order count.
    /// </summary>
    private void OnRefreshStatusChanged()
    {
        if (!_active || IsBusy || _autoRefresh is null) return;
        NeedsReconnect = _readScopeMissing || _autoRefresh.RequiresReconnect;
        StatusMessage = _autoRefresh.LastErrorMessage ?? (Orders.Count == 0
            ? UiText.Get("mc40607c06ad1e068")
            : string.Format(UiText.Get("orders_count"), Orders.Count));
    }

    /// <summary>
    /// Async void event handler; failures of the load are caught inside LoadLocalAsync. The shop id
    /// argument is not used.
    /// </summary>
    private async void OnOrdersChanged(long shopId)
    {
        if (_active && !IsBusy) await LoadLocalAsync();
    }

    /// <summary>
    /// Returns false on failure so callers can skip their success message; the failure message is
    /// already set here.
    /// </summary>
    private async Task<bool> LoadLocalAsync()
    {
        // The wait happens before the try block so Release only runs after the slot was actually
        // taken.
        await _loadGate.WaitAsync();
        try
        {
            await LoadAsync();
            return true;
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Lecture des commandes locales indisponible");
            StatusMessage = UiText.Get("orders_sync_failed");
            return false;
        }
        finally { _loadGate.Release(); }
    }

    private async Task LoadAsync()
    {
        // Uses the shop of the stored session, looked up by its Etsy id, or the active shop when
        // there is no session shop. Without a shop, Orders ends up empty.
        var session = _sessions is null ? null : await _sessions.LoadAsync();
        var shopData = session?.Shop;
        var shop = shopData is null
            ? await _listings.GetActiveShopAsync()
            : await _listings.GetShopByEtsyIdAsync(shopData.RemoteId);
        var orders = new List<OrderRowVm>();
        // Rows are rebuilt on every load, so the checked rows and the open order are remembered by
        // RemoteId and restored afterwards.
        var selectedRemoteIds = Orders.Where(row => row.IsSelected).Select(row => row.RemoteId).ToHashSet();
        var selectedReceiptId = SelectedOrder?.RemoteId;
        if (shop is not null)
        {
            var customers = await _customers.GetCustomersAsync(shop.Id);
            // ToDictionary throws on a duplicate id; LoadLocalAsync catches that as a failed load.
            var customerById = customers.ToDictionary(customer => customer.Id);
            var shopListings = (await _listings.GetAllStoredAsync())
                .Where(listing => listing.ShopId == shop.Id).ToList();
            var listingById = shopListings.ToDictionary(listing => listing.Id);
            // Keeps the first non-empty image URL per listing, in the order the repository returns
            // the images.
            var imagesByListingId = new Dictionary<int, string>();
            var localOrders = await _orders.GetOrdersAsync(shop.Id);
            var itemsByOrder = await _orders.GetItemsByOrderIdsAsync(localOrders.Select(order => order.Id).ToList());
            // Images are fetched only for listings referenced by stored order items, so the
            // receipt path below finds an image only for listings that are also among these.
            var referencedListingIds = itemsByOrder.Values.SelectMany(items => items)
                .Where(item => item.ListingId.HasValue)
                .Select(item => item.ListingId!.Value)
                .Distinct()
                .ToHashSet();
            var listingImages = await _listings.GetImagesForListingsAsync(referencedListingIds);
            foreach (var image in listingImages)
            {
                if (image.Url.Length > 0
                    && !imagesByListingId.ContainsKey(image.ListingId))
                    imagesByListingId[image.ListingId] = image.Url;
            }
            // Maps Etsy listing ids to local listings for items that come from a stored receipt;
            // duplicate remote ids make ToDictionary throw.
            var listingByRemoteId = shopListings
                .Where(listing => listing.RemoteId.HasValue)
                .ToDictionary(listing => listing.RemoteId!.Value);
            foreach (var order in localOrders)
            {
                Customer? customer = null;
                var customerName = order.CustomerId.HasValue && customerById.TryGetValue(order.CustomerId.Value, out customer)
                    ? customer.DisplayName
                    : null;
                var items = itemsByOrder.GetValueOrDefault(order.Id) ?? [];
                EtsyOrderData? receipt = null;
                // Prefers the stored Etsy receipt JSON; unreadable JSON is logged and the stored
                // columns are used instead.
                if (!string.IsNullOrEmpty(order.EtsyReceiptJson))
                {
                    try { receipt = JsonSerializer.Deserialize<EtsyOrderData>(order.EtsyReceiptJson); }
                    catch (JsonException exception) { Serilog.Log.Warning(exception, "Détail local de la commande {OrderId} illisible", order.Id); }
                    // The receipt is dropped unless both its shop and its receipt id match this
                    // shop and order; this also covers a deserialize that returned null.
                    if (receipt?.ShopId != shop.EtsyShopId || receipt.RemoteId != order.RemoteId) receipt = null;
                }
                // Receipt items are used only when the receipt reports complete transactions. They
                // resolve listings by Etsy id, while stored items resolve them by local id, for
                // the image and the external reference.
                var displayItems = receipt?.TransactionsComplete == true
                    ? receipt.Items.Select(item =>
                    {
                        Listing? listing = item.ListingId.HasValue && listingByRemoteId.TryGetValue(item.ListingId.Value, out var receiptListing)
                            ? receiptListing : null;
                        return new OrderItemRowVm(item.Title, item.Quantity, item.UnitPrice, receipt.Currency,
                            listing is not null
                                ? imagesByListingId.GetValueOrDefault(listing.Id)
                                : null, item.Options, item.Personalization,
                            listing?.ExternalReference ?? "");
                    }).ToList()
                    : items.Select(item => new OrderItemRowVm(
                        item.Title,
                        item.Quantity,
                        item.UnitPrice,
                        order.Currency,
                        item.ListingId.HasValue ? imagesByListingId.GetValueOrDefault(item.ListingId.Value) : null,
                        item.VariationOptions,
                        item.Personalization,
                    item.ListingId.HasValue && listingById.TryGetValue(item.ListingId.Value, out var orderListing)
                        ? orderListing.ExternalReference ?? ""
                        : "")).ToList();
                // The row gets RefreshSelection as a callback so it can report its own selection
                // changes back here.
                var row = new OrderRowVm(RefreshSelection)
                {
                    Id = order.Id,
                    RemoteId = order.RemoteId ?? 0,
                    Status = receipt?.Status ?? order.Status,
                    TotalAmount = receipt?.TotalAmount ?? order.TotalAmount,
                    Currency = receipt?.Currency ?? order.Currency,
                    BuyerName = receipt?.BuyerName ?? customerName,
                    UpdatedAt = order.RemoteUpdatedAt ?? order.UpdatedAt,
                    Receipt = receipt,
                    StoredShippingAddress = order.ShippingAddress,
                    StoredBuyerMessage = order.BuyerMessage,
                    StoredGiftMessage = order.GiftMessage,
                    Items = displayItems
                };
                row.IsSelected = selectedRemoteIds.Contains(row.RemoteId);
                orders.Add(row);
            }
        }
        // Orders is cleared only after all rows are built, so a failure during building leaves the
        // previous list in place.
        Orders.Clear();
        foreach (var order in orders) Orders.Add(order);
        // Reselects by RemoteId; if the order is gone, the details close.
        SelectedOrder = selectedReceiptId is null
            ? null
            : Orders.FirstOrDefault(order => order.RemoteId == selectedReceiptId);
        // Scopes are a space-separated list; a missing read or write scope only counts when the
        // session has a shop.
        _readScopeMissing = session?.Shop is not null
            && !(session.Scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("transactions_r");
        NeedsReconnect = _readScopeMissing || _autoRefresh?.RequiresReconnect == true;
        NeedsWriteReconnect = session?.Shop is not null
            && !(session.Scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("transactions_w");
        OnPropertyChanged(nameof(CanShipSelectedOrder));
        // The cache has to be rebuilt before RefreshSelection reads FilteredOrders, or the
        // select-all state would be computed from the old rows.
        ResetPageAndRefresh();
        RefreshSelection();
        RefreshMetrics();
        StatusMessage = _autoRefresh?.LastErrorMessage
            ?? (Orders.Count == 0 ? UiText.Get("mc40607c06ad1e068") : string.Format(UiText.Get("orders_count"), Orders.Count));
    }

    /// <summary>
    /// Works on the local calendar date. Orders without a date match only the all-time range.
    /// Example: on the 15th of a month, the month branch accepts days 1 to 15, the branch with
    /// AddDays(-29) accepts today plus the 29 days before it (30 dates), and the year branch starts
    /// on the first of January. Any other selection accepts every dated order.
    /// </summary>
    private bool IsInSelectedDateRange(OrderRowVm row)
    {
        DateTime? orderDate = row.CreatedAt?.ToLocalTime().Date;
        if (orderDate is null) return SelectedDateRange == UiText.Get("orders_range_all");
        var today = DateTime.Today;
        return SelectedDateRange == UiText.Get("orders_range_today") ? orderDate == today
            : SelectedDateRange == UiText.Get("orders_range_month") ? orderDate >= new DateTime(today.Year, today.Month, 1)
            : SelectedDateRange == UiText.Get("m558ee1cbc1795c19") ? orderDate >= today.AddDays(-29)
            : SelectedDateRange == UiText.Get("orders_range_year") ? orderDate >= new DateTime(today.Year, 1, 1) : true;
    }

    /// <summary>
    /// The status test runs first; then the trimmed search text must appear, ignoring case, in the
    /// receipt number, the customer display or any item title. An empty query matches every row.
    /// </summary>
    private bool MatchesFilter(OrderRowVm row)
    {
        var statusMatches = StatusFilter switch
        {
            "PREPARE" => row.IsToPrepare,
            "SHIPPED" => row.IsShipped,
            "CANCELLED" => row.IsCanceled,
            _ => true
        };
        if (!statusMatches) return false;
        var query = SearchText.Trim();
        return query.Length == 0 || row.RemoteId.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.CustomerDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.Items.Any(item => item.Title.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Clears the cache, raises the list-related properties, and recomputes the select-all flag
    /// from the new filtered list when it differs.
    /// </summary>
    private void RefreshList()
    {
        _filteredOrdersCache = null;
        OnPropertyChanged(nameof(FilteredOrders));
        OnPropertyChanged(nameof(VisibleOrders));
        OnPropertyChanged(nameof(HasMoreOrders));
        OnPropertyChanged(nameof(LoadMoreOrdersLabel));
        OnPropertyChanged(nameof(VisibleOrdersLabel));
        OnPropertyChanged(nameof(HasOrders));
        if (IsAllOrdersSelected != (FilteredOrders.Count > 0 && FilteredOrders.All(row => row.IsSelected)))
            IsAllOrdersSelected = FilteredOrders.Count > 0 && FilteredOrders.All(row => row.IsSelected);
    }

    /// <summary>
    /// Every change to the filter, sort or loaded data returns to the first page.
    /// </summary>
    private void ResetPageAndRefresh()
    {
        _visibleOrderCount = OrdersPageSize;
        RefreshList();
    }

    /// <summary>
    /// Skipped during a bulk selection change. The guard is set while writing IsAllOrdersSelected
    /// so its change handler does not rewrite every row.
    /// </summary>
    private void RefreshSelection()
    {
        if (_updatingSelection) return;
        OnPropertyChanged(nameof(SelectedOrdersCount));
        OnPropertyChanged(nameof(HasSelectedOrders));
        if (IsAllOrdersSelected != (FilteredOrders.Count > 0 && FilteredOrders.All(row => row.IsSelected)))
        {
            _updatingSelection = true;
            IsAllOrdersSelected = FilteredOrders.Count > 0 && FilteredOrders.All(row => row.IsSelected);
            _updatingSelection = false;
        }
    }

    /// <summary>
    /// These are computed properties, so the view only sees new values when their change is raised
    /// here.
    /// </summary>
    private void RefreshMetrics()
    {
        foreach (var name in new[] { nameof(OrdersTotal), nameof(OrdersToPrepare), nameof(OrdersShipped),
            nameof(OrdersCancelled), nameof(OrdersInRange), nameof(ItemsSoldInRange), nameof(RevenueInRange), nameof(RevenueInRangeDisplay) })
            OnPropertyChanged(name);
    }

    [RelayCommand] private void GoToSynchronisation() => _navigator.OpenEtsyConnection();
    [RelayCommand] private void SelectOrder(OrderRowVm row) => SelectedOrder = row;
    [RelayCommand] private void CloseOrderDetails() => SelectedOrder = null;
    [RelayCommand] private void SetStatusFilter(string filter) => StatusFilter = filter;
    /// <summary>
    /// Example with 250 filtered rows: 100 visible, then 200, then min(300, 250) = 250, after which
    /// HasMoreOrders is false.
    /// </summary>
    [RelayCommand] private void LoadMoreOrders()
    {
        if (!HasMoreOrders) return;
        _visibleOrderCount = Math.Min(_visibleOrderCount + OrdersPageSize, FilteredOrders.Count);
        RefreshList();
    }

    [RelayCommand]
    private async Task SynchronizeAsync()
    {
        // Returns silently when busy or when Etsy access is not configured.
        if (IsBusy || _gateway is null || _sessions is null || _synchronization is null) return;
        IsBusy = true;
        try
        {
            // Ensures the initial local load has finished before anything here touches the list.
            await Initialization;
            var session = await _sessions.LoadAsync();
            if (session?.Shop is null) { StatusMessage = UiText.Get("orders_connect_first"); return; }
            var scopes = session.Scopes ?? "";
            if (!scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("transactions_r"))
            {
                NeedsReconnect = true;
                StatusMessage = UiText.Get("orders_reconnect_read");
                return;
            }
            // Runs the refresh on the thread pool; a null result ends the command without a new
            // message.
            var refresh = await Task.Run(() => _synchronization.RefreshAsync());
            if (refresh is null) return;
            _autoRefresh?.SetResultFeedback(refresh);
            var changes = refresh.Changes;
            // The success text is set only if the reload worked; otherwise LoadLocalAsync has
            // already set the failure text.
            if (await LoadLocalAsync())
            {
                NeedsReconnect = false;
                StatusMessage = refresh.Warning ?? string.Format(UiText.Get("orders_sync_complete"), changes.Total, changes.Added, changes.Updated);
            }
        }
        catch (EtsyGatewayException exception)
        {
            Serilog.Log.Error(exception, "Etsy order synchronization failed while reading receipts");
            _autoRefresh?.SetFailureFeedback(exception);
            await LoadLocalAsync();
            // Only 401 and 403 responses ask the user to reconnect.
            NeedsReconnect = exception.StatusCode is 401 or 403;
            StatusMessage = exception.Message;
        }
        catch (InvalidDataException exception)
        {
            Serilog.Log.Error(exception, "Etsy order synchronization data error");
            StatusMessage = exception.Message;
        }
        catch (Exception exception)
        {
            Serilog.Log.Error(exception, "Unexpected Etsy order synchronization failure");
            StatusMessage = $"{UiText.Get("orders_sync_failed")} ({exception.GetType().Name}: {exception.Message})";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Creates the shipment through the gateway with a validated session, merges the returned
    /// receipt into local storage when a sync is available, reloads, and reopens the same order.
    /// Missing session or write scope ends with that message and no call to Etsy.
    /// </summary>
    public async Task CreateShipmentAsync(OrderRowVm row, EtsyCarrierOption carrier, string trackingCode)
    {
        if (IsBusy || _gateway is null || _sessions is null) return;
        IsBusy = true;
        try
        {
            var session = await _sessions.LoadValidAsync(_gateway);
            if (session is null) throw new InvalidDataException(UiText.Get("orders_connect_first"));
            if (!(session.Scopes ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("transactions_w"))
                throw new InvalidDataException(UiText.Get("orders_reconnect_write"));
            var receipt = await _gateway.CreateReceiptShipmentAsync(session, row.RemoteId, carrier.ApiValue, trackingCode, CancellationToken.None);
            if (session.Shop is not null && _sync is not null)
                await _sync.ApplyAsync(session.Shop, [receipt], synchronizedThrough: null);
            if (await LoadLocalAsync())
                StatusMessage = UiText.Get("orders_tracking_saved");
            // Rows were rebuilt by the reload, so the open order is looked up again by RemoteId.
            SelectedOrder = Orders.FirstOrDefault(order => order.RemoteId == row.RemoteId);
        }
        catch (EtsyGatewayException exception)
        {
            // A 403 response shows its own dedicated text; every other gateway error shows the
            // exception message.
            StatusMessage = exception.StatusCode == 403 ? UiText.Get("orders_tracking_not_approved") : exception.Message;
        }
        catch (InvalidDataException exception) { StatusMessage = exception.Message; }
        catch { StatusMessage = UiText.Get("orders_tracking_failed"); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Applies to every filtered row, including rows beyond the visible page, while rows hidden by
    /// the filter keep their state.
    /// </summary>
    partial void OnIsAllOrdersSelectedChanged(bool value)
    {
        if (_updatingSelection) return;
        _updatingSelection = true;
        foreach (var row in FilteredOrders) row.IsSelected = value;
        _updatingSelection = false;
        RefreshSelection();
    }

    partial void OnSelectedOrderChanged(OrderRowVm? value)
    {
        OnPropertyChanged(nameof(HasSelectedOrder));
        OnPropertyChanged(nameof(CanShipSelectedOrder));
    }

    partial void OnSearchTextChanged(string value) => ResetPageAndRefresh();
    partial void OnStatusFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsFilterAll));
        OnPropertyChanged(nameof(IsFilterPrepare));
        OnPropertyChanged(nameof(IsFilterShipped));
        OnPropertyChanged(nameof(IsFilterCancelled));
        ResetPageAndRefresh();
    }
    /// <summary>
    /// The date range only changes the metrics and their labels, not the list, so no refresh of the
    /// list is needed.
    /// </summary>
    partial void OnSelectedDateRangeChanged(string? value)
    {
        OnPropertyChanged(nameof(OrdersInRange));
        OnPropertyChanged(nameof(ItemsSoldInRange));
        OnPropertyChanged(nameof(RevenueInRange));
        OnPropertyChanged(nameof(RevenueInRangeDisplay));
        OnPropertyChanged(nameof(OrdersInRangeLabel));
        OnPropertyChanged(nameof(ItemsInRangeLabel));
        OnPropertyChanged(nameof(RevenueInRangeLabel));
    }
    partial void OnSelectedSortChanged(string? value) => ResetPageAndRefresh();
}
