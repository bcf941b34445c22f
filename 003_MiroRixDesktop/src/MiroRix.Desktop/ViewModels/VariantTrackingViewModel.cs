/*
 * Edits before-and-after comparisons of a listing variant, stored through the base workspace
 * module under the "variant-comparisons" key. Read assembles the fields into a VariantComparison,
 * which feeds both the live ComparisonDisplay text and SaveAsync. LoadEditor does the reverse,
 * copying a stored or default comparison into the fields. CaptureListingAsync fills one period's
 * title, price and photo from the selected listing and leaves visits, orders, revenue and costs
 * for the user to enter.
 */
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace MiroRix.Desktop.ViewModels;
public partial class VariantTrackingViewModel:WorkspaceModuleViewModel<VariantComparison>
{
[ObservableProperty] string name="",kind="Titre",notes="";
/// <summary>
/// The defaults give two adjacent seven-day periods: on day D, before runs from D-14 to D-8 and
/// after from D-7 to D-1. LoadEditor repeats these for a new comparison.
/// </summary>
[ObservableProperty] DateTimeOffset?beforeFrom=DateTimeOffset.Now.Date.AddDays(-14),beforeTo=DateTimeOffset.Now.Date.AddDays(-8);
[ObservableProperty] string beforeTitle="",beforePhoto="";[ObservableProperty] decimal beforePrice;[ObservableProperty] int beforeVisits,beforeOrders;[ObservableProperty] decimal beforeRevenue;[ObservableProperty] decimal?beforeCosts;
[ObservableProperty] DateTimeOffset?afterFrom=DateTimeOffset.Now.Date.AddDays(-7),afterTo=DateTimeOffset.Now.Date.AddDays(-1);
[ObservableProperty] string afterTitle="",afterPhoto="";[ObservableProperty] decimal afterPrice;[ObservableProperty] int afterVisits,afterOrders;[ObservableProperty] decimal afterRevenue;[ObservableProperty] decimal?afterCosts;
public string[] Kinds{get;}={"Titre","Photo","Prix","Plusieurs éléments"};
/// <summary>
/// Recomputed on each read. An ArgumentException from Read (missing dates) or from Compare is shown
/// as text instead of a result.
/// </summary>
public string ComparisonDisplay{get{try{return BusinessCalculations.Compare(Read());}catch(System.ArgumentException ex){return ex.Message;}}}
public VariantTrackingViewModel(MiroRix.Application.Workspace.IWorkspaceStore store,IListingRepository repo,IDialogService dialog,AppNavigator navigator):base(store,"variant-comparisons",repo,dialog,navigator){
// Only properties whose names start with Before or After refresh the display, so changes to Name,
// Kind or Notes raise no ComparisonDisplay notification.
PropertyChanged += (_,e)=>{ if((e.PropertyName?.StartsWith("Before",System.StringComparison.Ordinal)??false)||(e.PropertyName?.StartsWith("After",System.StringComparison.Ordinal)??false)) OnPropertyChanged(nameof(ComparisonDisplay)); };
Initialization=InitializeAsync();
}
VariantComparison Read(){
// All four dates are required. Below, the time part is dropped so that each period is made of
// whole days.
if(BeforeFrom==null||BeforeTo==null||AfterFrom==null||AfterTo==null)throw new System.ArgumentException("Renseignez les dates des deux périodes.");
// Keeps the selected item's Id. With nothing selected, every call makes a fresh Guid, so each
// display refresh builds a differently identified object.
return new VariantComparison{Id=SelectedItem?.Id??System.Guid.NewGuid(),ListingId=SelectedListing?.Id,Name=Name.Trim(),Kind=Kind,Notes=Notes,
Before=new VariantPeriod{From=BeforeFrom.Value.Date,To=BeforeTo.Value.Date,Title=BeforeTitle,Photo=BeforePhoto,Price=BeforePrice,Visits=BeforeVisits,Orders=BeforeOrders,Revenue=BeforeRevenue,Costs=BeforeCosts},
After=new VariantPeriod{From=AfterFrom.Value.Date,To=AfterTo.Value.Date,Title=AfterTitle,Photo=AfterPhoto,Price=AfterPrice,Visits=AfterVisits,Orders=AfterOrders,Revenue=AfterRevenue,Costs=AfterCosts}};
}
protected override System.Guid ItemId(VariantComparison item)=>item.Id;
/// <summary>
/// A null item yields an empty comparison with the same default periods as the field initializers.
/// </summary>
protected override void LoadEditor(VariantComparison? item){var comparison=item??new VariantComparison{Before=new VariantPeriod{From=System.DateTime.Today.AddDays(-14),To=System.DateTime.Today.AddDays(-8)},After=new VariantPeriod{From=System.DateTime.Today.AddDays(-7),To=System.DateTime.Today.AddDays(-1)}};
Name=comparison.Name;Kind=comparison.Kind;Notes=comparison.Notes;SelectListing(comparison.ListingId);
BeforeFrom=new(comparison.Before.From);BeforeTo=new(comparison.Before.To);BeforeTitle=comparison.Before.Title;BeforePhoto=comparison.Before.Photo;BeforePrice=comparison.Before.Price;BeforeVisits=comparison.Before.Visits;BeforeOrders=comparison.Before.Orders;BeforeRevenue=comparison.Before.Revenue;BeforeCosts=comparison.Before.Costs;
AfterFrom=new(comparison.After.From);AfterTo=new(comparison.After.To);AfterTitle=comparison.After.Title;AfterPhoto=comparison.After.Photo;AfterPrice=comparison.After.Price;AfterVisits=comparison.After.Visits;AfterOrders=comparison.After.Orders;AfterRevenue=comparison.After.Revenue;AfterCosts=comparison.After.Costs;}
/// <summary>
/// Any side other than "before" writes the after period. The checks run in order: a listing is
/// selected, it exists, and its currency is EUR. Each failure throws a message before any field
/// changes.
/// </summary>
[RelayCommand] Task CaptureListingAsync(string side)=>RunAsync(async()=>{var id=SelectedListing?.Id??throw new System.ArgumentException("Sélectionnez une annonce.");
var listing=await Repository.GetByIdAsync(id)??throw new System.ArgumentException("Annonce introuvable.");
if(listing.Currency!="EUR")throw new System.ArgumentException("Convertissez le prix en EUR avant d’utiliser cette comparaison.");
// Uses the URL of the image with the lowest Rank, or an empty string when the listing has no
// images.
var photo=(await Repository.GetImagesAsync(id)).OrderBy(i=>i.Rank).FirstOrDefault()?.Url??"";
if(side=="before"){BeforeTitle=listing.Title;BeforePrice=listing.Price;BeforePhoto=photo;}else{AfterTitle=listing.Title;AfterPrice=listing.Price;AfterPhoto=photo;}StatusMessage="Titre, prix et référence photo capturés. Complétez les statistiques réelles de la période.";});
/// <summary>
/// Compare's result is discarded. It is called so that any exception it throws stops the save
/// before SaveItemAsync runs.
/// </summary>
[RelayCommand] Task SaveAsync()=>RunAsync(async()=>{if(string.IsNullOrWhiteSpace(Name))throw new System.ArgumentException("Nommez ce suivi.");var comparison=Read();BusinessCalculations.Compare(comparison);await SaveItemAsync(comparison);});
}
