/*
 * Lets the user edit, filter, total and swap through CSV the sales lines stored under the
 * "actual-sales" workspace key. LoadEditor copies a chosen entry into the editor fields. Read
 * builds a fresh SaleEntry back from those fields, and both the live preview and SaveAsync use it.
 * The From/To range defines VisibleItems, and the totals, margin and summary are recomputed from
 * that range on every read. ItemsUpdated raises change notifications so bindings refresh after a
 * filter change or an import.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

/// <summary>
/// Saisie opérationnelle des lignes réellement vendues. Le CSV est un vrai
/// import/export, pas un rapport en lecture seule.
/// </summary>
public partial class ProfitabilityViewModel : WorkspaceModuleViewModel<SaleEntry>
{
    /// <summary>
    /// Supplies file paths for import and export; a null path ends either operation with no change.
    /// </summary>
    private readonly IFilePickerService _picker;

    [ObservableProperty] private string reference = "";
    [ObservableProperty] private string product = "";
    [ObservableProperty] private DateTimeOffset? date = DateTimeOffset.Now.Date;
    [ObservableProperty] private int quantity = 1;
    [ObservableProperty] private decimal itemRevenue;
    [ObservableProperty] private decimal shippingCharged;
    [ObservableProperty] private decimal refunds;
    [ObservableProperty] private decimal fees;
    [ObservableProperty] private decimal unitCost;
    [ObservableProperty] private decimal packaging;
    [ObservableProperty] private decimal shippingCost;
    [ObservableProperty] private decimal ads;
    [ObservableProperty] private decimal otherCosts;
    [ObservableProperty] private string notes = "";
    [ObservableProperty] private bool costsConfirmed;
    /// <summary>
    /// Starts the filter at the first day of the current month and ends it today, so the list opens
    /// on month-to-date sales.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? from =
        new DateTimeOffset(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));

    [ObservableProperty] private DateTimeOffset? to = DateTimeOffset.Now.Date;

    public ProfitabilityViewModel(
        IWorkspaceStore store, IListingRepository repo, IDialogService dialog, AppNavigator navigator,
        IFilePickerService picker) : base(store, "actual-sales", repo, dialog, navigator)
    {
        _picker = picker;
        // Edits to quantity or any amount re-raise EntryPreview, which is computed on demand and
        // would not refresh by itself. Reference, Product, Notes, Date and CostsConfirmed are not
        // in this list and do not trigger it.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(Quantity) or nameof(UnitCost) or nameof(ItemRevenue)
                or nameof(ShippingCharged) or nameof(Refunds) or nameof(Fees) or nameof(Packaging)
                or nameof(ShippingCost) or nameof(Ads) or nameof(OtherCosts))
            {
                OnPropertyChanged(nameof(EntryPreview));
            }
        };
        // The initialization task is stored, not awaited, so the constructor returns before
        // loading ends.
        Initialization = InitializeAsync();
    }

    /// <summary>
    /// Compares calendar dates only, with both bounds inclusive, and a null bound leaves that side
    /// open. For example, From 1 March and To 31 March keeps a sale dated 31 March 23:00. Results
    /// are sorted newest first.
    /// </summary>
    public IEnumerable<SaleEntry> VisibleItems => Items
        .Where(s =>
            (!From.HasValue || s.Date.Date >= From.Value.Date)
            && (!To.HasValue || s.Date.Date <= To.Value.Date))
        .OrderByDescending(s => s.Date);

    public string RevenueDisplay => $"{VisibleItems.Sum(s => s.Revenue):0.00} €";
    public string CostsDisplay => $"{VisibleItems.Sum(s => s.Costs):0.00} €";
    public string ProfitDisplay => $"{VisibleItems.Sum(s => s.Profit):0.00} €";

    public string MarginDisplay
    {
        get
        {
            var revenue = VisibleItems.Sum(s => s.Revenue);
            // Shows profit as a percentage of revenue with one decimal, so revenue 200 and profit
            // 50 give "25.0 %". Zero or negative revenue shows a dash instead of dividing.
            return revenue <= 0 ? "—" : $"{VisibleItems.Sum(s => s.Profit) * 100m / revenue:0.0} %";
        }
    }

    /// <summary>
    /// The "to check" count covers visible lines whose costs are not confirmed.
    /// </summary>
    public string Summary =>
        $"{VisibleItems.Count()} ligne(s) · {VisibleItems.Sum(s => s.Quantity)} article(s) · " +
        $"{VisibleItems.Count(s => !s.CostsConfirmed)} coût(s) à vérifier · EUR";

    /// <summary>
    /// Each of the three Read calls builds a separate entry; only the amounts are displayed, so
    /// differing Ids don't matter here.
    /// </summary>
    public string EntryPreview =>
        $"Recette nette : {Read().Revenue:0.00} € · Coûts saisis : {Read().Costs:0.00} € · Résultat : {Read().Profit:0.00} €";

    partial void OnFromChanged(DateTimeOffset? value) => ItemsUpdated();

    partial void OnToChanged(DateTimeOffset? value) => ItemsUpdated();

    /// <summary>
    /// Only raises notifications, since the filtered list and the totals are recalculated lazily
    /// when bindings read them again.
    /// </summary>
    protected override void ItemsUpdated()
    {
        foreach (var name in new[]
        {
            nameof(VisibleItems), nameof(RevenueDisplay), nameof(CostsDisplay),
            nameof(ProfitDisplay), nameof(MarginDisplay), nameof(Summary)
        }) OnPropertyChanged(name);
    }

    protected override Guid ItemId(SaleEntry item) => item.Id;

    /// <summary>
    /// A null item loads a blank SaleEntry, which resets every editor field to that type's
    /// defaults.
    /// </summary>
    protected override void LoadEditor(SaleEntry? item)
    {
        item ??= new SaleEntry();
        SelectListing(item.ListingId);
        Reference = item.Reference;
        Product = item.Product;
        Date = new DateTimeOffset(item.Date);
        Quantity = item.Quantity;
        ItemRevenue = item.ItemRevenue;
        ShippingCharged = item.ShippingCharged;
        Refunds = item.Refunds;
        Fees = item.Fees;
        UnitCost = item.UnitCost;
        Packaging = item.Packaging;
        ShippingCost = item.ShippingCost;
        Ads = item.Ads;
        OtherCosts = item.OtherCosts;
        Notes = item.Notes;
        CostsConfirmed = item.CostsConfirmed;
    }

    /// <summary>Champs actuels de l'éditeur, sans la validation métier.</summary>
    private SaleEntry Read() => new()
    {
        Id = SelectedItem?.Id ?? Guid.NewGuid(), ListingId = SelectedListing?.Id,
        Reference = Reference.Trim(), Product = Product.Trim(),
        Date = Date?.Date ?? DateTime.Today, Quantity = Quantity,
        ItemRevenue = ItemRevenue, ShippingCharged = ShippingCharged, Refunds = Refunds,
        Fees = Fees, UnitCost = UnitCost, Packaging = Packaging, ShippingCost = ShippingCost,
        Ads = Ads, OtherCosts = OtherCosts, Notes = Notes, CostsConfirmed = CostsConfirmed
    };

    [RelayCommand]
    private void UseListingName()
    {
        // Copies the listing title into Product and does nothing when no listing is selected.
        if (SelectedListing != null) Product = SelectedListing.Title;
    }

    [RelayCommand]
    private void AllDates()
    {
        // With both bounds null, VisibleItems includes every entry; each setter refreshes the
        // totals through its change hook.
        From = null;
        To = null;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Checked before Read, which would otherwise silently substitute today for a missing date.
        if (Date == null) throw new ArgumentException("Renseignez la date de vente.");
        var entry = Read();
        BusinessCalculations.ValidateSale(entry);
        // References must be unique, ignoring case. The entry's own Id is excluded, so saving an
        // edited line with its unchanged reference passes. Read keeps the selected item's Id,
        // while a new line gets a fresh Guid.
        if (Items.Any(s => s.Id != entry.Id &&
                           s.Reference.Equals(entry.Reference, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Cette référence existe déjà. Sélectionnez-la pour la modifier.");
        }
        await SaveItemAsync(entry);
    });

    [RelayCommand]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var path = await _picker.PickCsvToOpenAsync();
        if (path == null) return;
        using var reader = File.OpenText(path);
        var incoming = SalesCsv.Read(reader);
        // Matches on reference, ignoring case; incoming lines whose reference already exists are
        // skipped, not merged.
        var known = Items.Select(i => i.Reference)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var additions = incoming.Where(i => !known.Contains(i.Reference)).ToList();
        var result = Items.Concat(additions).ToList();
        // The combined list is persisted before Items is touched, so if the store throws, the
        // in-memory list stays unchanged.
        await Store.SaveAsync("actual-sales", result);
        foreach (var item in additions) Items.Add(item);
        ItemsUpdated();
        // For example, a file of 10 lines with 3 known references reports 7 imported and 3
        // ignored.
        StatusMessage = $"{additions.Count} ligne(s) importée(s), {incoming.Count - additions.Count} référence(s) existante(s) ignorée(s).";
    });

    [RelayCommand]
    private Task ExportAsync() => ExportFileAsync(false);

    [RelayCommand]
    private Task ExportTemplateAsync() => ExportFileAsync(true);

    private Task ExportFileAsync(bool template) => RunAsync(async () =>
    {
        var path = await _picker.PickCsvToSaveAsync(
            template ? "modele-rentabilite-studio.csv" : "rentabilite-studio.csv");
        if (path == null) return;
        // A normal export writes only the lines in the current date range; a template writes the
        // CSV output for an empty list.
        var content = SalesCsv.Write(template ? Array.Empty<SaleEntry>() : VisibleItems);
        // UTF8Encoding(true) prefixes the file with a UTF-8 byte order mark.
        await File.WriteAllTextAsync(path, content, new System.Text.UTF8Encoding(true));
        StatusMessage = template
            ? "Modèle exporté. Tous les montants doivent être indiqués, avec 0 si aucun coût."
            : "Lignes de la période exportées.";
    });
}
