/*
 * Edits a pricing cost scenario. Changing any numeric input rebuilds a scenario with Read and runs
 * BusinessCalculations.Calculate on it, storing the outcome in Result or the exception text in
 * CalculationError. The display strings derive from Result and are refreshed together after each
 * recalculation. LoadEditor fills the inputs from a stored scenario, the commands fill them from
 * the selected listing or a preset fee profile, and scenarios are saved or duplicated through the
 * base class under the "cost-scenarios" key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;

public partial class PriceCalculatorViewModel : WorkspaceModuleViewModel<CostScenario>
{
    [ObservableProperty] private string name = "";
    [ObservableProperty] private decimal price;
    [ObservableProperty] private decimal discountPercent;
    [ObservableProperty] private decimal shippingCharged;
    [ObservableProperty] private decimal materials;
    [ObservableProperty] private decimal minutes;
    [ObservableProperty] private decimal hourlyRate;
    [ObservableProperty] private decimal packaging;
    [ObservableProperty] private decimal shippingCost;
    [ObservableProperty] private decimal otherCosts;
    [ObservableProperty] private decimal transactionPercent;
    [ObservableProperty] private decimal paymentPercent;
    [ObservableProperty] private decimal regulatoryPercent;
    [ObservableProperty] private decimal advertisingPercent;
    [ObservableProperty] private decimal fixedFees;
    [ObservableProperty] private decimal listingFee;
    [ObservableProperty] private decimal vatOnFeesPercent;
    [ObservableProperty] private decimal targetMarginPercent = 30m;
    /// <summary>
    /// This is the custom label that the constructor's handler writes back whenever a fee field is
    /// edited.
    /// </summary>
    [ObservableProperty] private string feeProfile = "Personnalisé · EUR";

    /// <summary>
    /// Null whenever Calculate throws ArgumentException, and then every money and margin display
    /// shows a dash.
    /// </summary>
    public CostResult? Result { get; private set; }
    public string CalculationError { get; private set; } = "";

    public string RevenueDisplay => Money(Result?.Revenue);
    public string LaborDisplay => Money(Result?.Labor);
    public string CostsDisplay => Money(Result?.Production);
    public string FeesDisplay => Money(Result?.Fees);
    public string ProfitDisplay => Money(Result?.Profit);
    /// <summary>
    /// Shows a dash when there is no result or revenue is zero. Otherwise it shows one decimal, so
    /// a margin of 27.345 reads 27.3 %.
    /// </summary>
    public string MarginDisplay => Result is { Revenue: not 0m } ? $"{Result.Margin:0.0} %" : "—";
    public string BreakEvenDisplay => Money(Result?.BreakEvenPrice);
    public string TargetDisplay => Money(Result?.TargetPrice);

    /// <summary>
    /// Two decimals followed by the euro sign, so 12.5 gives 12.50 €; null gives a dash.
    /// </summary>
    private static string Money(decimal? value) => value is null ? "—" : $"{value:0.00} €";

    public PriceCalculatorViewModel(IWorkspaceStore store, IListingRepository repo, IDialogService dialog, AppNavigator navigator)
        : base(store, "cost-scenarios", repo, dialog, navigator)
    {
        PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Only these inputs recalculate; Name and FeeProfile changes do not.
                case nameof(Price) or nameof(DiscountPercent) or nameof(ShippingCharged) or nameof(Materials)
                    or nameof(Packaging) or nameof(FixedFees) or nameof(Minutes) or nameof(HourlyRate)
                    or nameof(OtherCosts) or nameof(ListingFee) or nameof(ShippingCost)
                    or nameof(TransactionPercent) or nameof(AdvertisingPercent) or nameof(PaymentPercent) or nameof(RegulatoryPercent)
                    or nameof(VatOnFeesPercent) or nameof(TargetMarginPercent):
                    Recalculate();
                    break;
            }

            switch (e.PropertyName)
            {
                // Editing a fee field relabels the profile as custom. Code that applies a preset
                // must therefore assign FeeProfile after its fee fields.
                case nameof(TransactionPercent) or nameof(AdvertisingPercent) or nameof(PaymentPercent) or nameof(RegulatoryPercent)
                    or nameof(FixedFees) or nameof(ListingFee) or nameof(VatOnFeesPercent):
                    FeeProfile = "Personnalisé · EUR";
                    break;
            }
        };
        // Computes once up front so the displays reflect the default inputs instead of starting
        // empty.
        Recalculate();
        Initialization = InitializeAsync();
    }

    /// <summary>
    /// Keeps the selected item's Id, or makes a new Guid on each call when nothing is selected. The
    /// name is trimmed.
    /// </summary>
    private CostScenario Read() => new()
    {
        Id = SelectedItem?.Id ?? Guid.NewGuid(), ListingId = SelectedListing?.Id, Name = Name.Trim(),
        Price = Price, DiscountPercent = DiscountPercent, ShippingCharged = ShippingCharged,
        Materials = Materials, Minutes = Minutes, HourlyRate = HourlyRate, Packaging = Packaging,
        ShippingCost = ShippingCost, OtherCosts = OtherCosts, TransactionPercent = TransactionPercent,
        PaymentPercent = PaymentPercent, RegulatoryPercent = RegulatoryPercent, AdvertisingPercent = AdvertisingPercent,
        FixedFees = FixedFees, ListingFee = ListingFee, VatOnFeesPercent = VatOnFeesPercent,
        TargetMarginPercent = TargetMarginPercent, FeeProfile = FeeProfile
    };

    private void Recalculate()
    {
        try
        {
            Result = BusinessCalculations.Calculate(Read());
            CalculationError = "";
        }
        catch (ArgumentException ex)
        {
            Result = null;
            CalculationError = ex.Message;
        }
        // Result and CalculationError have plain private setters and the display properties are
        // computed, so notifications are raised here by hand.
        foreach (var property in new[]
                 {
                     nameof(Result), nameof(CalculationError), nameof(RevenueDisplay), nameof(LaborDisplay),
                     nameof(CostsDisplay), nameof(FeesDisplay), nameof(ProfitDisplay), nameof(MarginDisplay),
                     nameof(BreakEvenDisplay), nameof(TargetDisplay)
                 })
            OnPropertyChanged(property);
    }

    protected override Guid ItemId(CostScenario item) => item.Id;

    protected override void LoadEditor(CostScenario? item)
    {
        // A null item is replaced by a new CostScenario, so the fields take its defaults. Each
        // assignment fires the handler, and fee fields reset FeeProfile, so FeeProfile is set last
        // to keep the stored label.
        var scenario = item ?? new CostScenario();
        SelectListing(scenario.ListingId);
        Name = scenario.Name;
        Price = scenario.Price;
        DiscountPercent = scenario.DiscountPercent;
        ShippingCharged = scenario.ShippingCharged;
        Materials = scenario.Materials;
        Minutes = scenario.Minutes;
        HourlyRate = scenario.HourlyRate;
        Packaging = scenario.Packaging;
        ShippingCost = scenario.ShippingCost;
        OtherCosts = scenario.OtherCosts;
        TransactionPercent = scenario.TransactionPercent;
        PaymentPercent = scenario.PaymentPercent;
        RegulatoryPercent = scenario.RegulatoryPercent;
        AdvertisingPercent = scenario.AdvertisingPercent;
        FixedFees = scenario.FixedFees;
        ListingFee = scenario.ListingFee;
        VatOnFeesPercent = scenario.VatOnFeesPercent;
        TargetMarginPercent = scenario.TargetMarginPercent;
        FeeProfile = scenario.FeeProfile;
    }

    [RelayCommand]
    private void UseListingPrice()
    {
        if (SelectedListing is null) { StatusMessage = "Sélectionnez une annonce."; return; }
        // Listings in other currencies leave Price unchanged, because all amounts are treated and
        // displayed as euros.
        if (SelectedListing.Currency != "EUR")
        {
            StatusMessage = "Ce calculateur travaille en EUR. Convertissez le prix avant de l’utiliser.";
            return;
        }
        Price = SelectedListing.Price;
        // The title only fills an empty name, so a scenario name that is already set is kept.
        if (string.IsNullOrWhiteSpace(Name)) Name = SelectedListing.Title;
    }

    [RelayCommand]
    private void FranceProfile()
    {
        // Each fee assignment resets FeeProfile through the handler, so the preset label is
        // written after them. Listing fee, VAT and advertising keep their current values.
        TransactionPercent = 6.5m;
        PaymentPercent = 4m;
        RegulatoryPercent = 1.14m;
        FixedFees = 0.30m;
        FeeProfile = "France · EUR · vérifié le 01/11/2026";
        StatusMessage = "Profil France chargé. Complétez les frais de mise en vente en EUR, la TVA applicable et les publicités selon votre compte.";
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Nommez ce scénario avant de l’enregistrer.");
        var scenario = Read();
        // The result is discarded. If Calculate throws, SaveItemAsync is not reached.
        BusinessCalculations.Calculate(scenario);
        await SaveItemAsync(scenario);
    });

    [RelayCommand]
    private Task DuplicateAsync() => RunAsync(async () =>
    {
        // The copy gets a new Id and a suffixed name: "Vase" becomes "Vase (copie)" and a blank
        // name becomes "Scénario (copie)".
        var copy = Read() with { Id = Guid.NewGuid(), Name = (string.IsNullOrWhiteSpace(Name) ? "Scénario" : Name) + " (copie)" };
        BusinessCalculations.Calculate(copy);
        await SaveItemAsync(copy);
    });
}
