/*
 * Holds the shop task planner's editor and list state on top of the shared workspace module base,
 * which stores the tasks under "planner-tasks" and starts loading from the constructor. The base
 * calls LoadEditor to copy the selected task into the editor fields and ItemsUpdated when the list
 * changes. SaveAsync rebuilds a whole task from those fields, and ToggleDoneAsync saves a copy of
 * the selected task with Done flipped. The day, completed and day-only filters only re-notify
 * VisibleItems, which is recomputed from Items on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Listings;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Desktop.ViewModels;
public partial class ShopPlannerViewModel : WorkspaceModuleViewModel<ShopTask>
{
public string[] Kinds { get; } = ["SEO", "Photos", "Tags", "Stock", "Collection", "Promotion", "Autre"];
public string[] Priorities { get; } = ["Normale", "Haute", "Basse"];
[ObservableProperty] private string title = "", notes = "", kind = "SEO", priority = "Normale";
[ObservableProperty] private DateTimeOffset? dueDate = DateTimeOffset.Now.Date;
[ObservableProperty] private DateTime? selectedDay = DateTime.Today;
[ObservableProperty] private bool onlySelectedDay;
[ObservableProperty] private bool showCompleted;
[ObservableProperty] private bool done;
/// <summary>
/// Open tasks sort before done ones (false orders before true), then by earlier due date; among
/// tasks due the same day, "Haute" sorts first because the descending key puts true ahead of false.
/// </summary>
public IEnumerable<ShopTask> VisibleItems => Items.Where(t => (ShowCompleted || !t.Done) && (!OnlySelectedDay || (SelectedDay is not null && t.DueDate.Date == SelectedDay.Value.Date))).OrderBy(t => t.Done).ThenBy(t => t.DueDate).ThenByDescending(t => t.Priority == "Haute");
public string Summary => $"{Items.Count(t => !t.Done)} à faire · {Items.Count(t => t.IsOverdue)} en retard · {Items.Count(t => t.Done)} terminée(s)";
public ShopPlannerViewModel(IWorkspaceStore store, IListingRepository repo, IDialogService dialog, AppNavigator navigator) : base(store, "planner-tasks", repo, dialog, navigator) { Initialization = InitializeAsync(); }
protected override Guid ItemId(ShopTask item) => item.Id;
/// <summary>
/// With no task selected the due date falls back to the calendar's selected day, then today, so a
/// new task starts on the day being viewed.
/// </summary>
protected override void LoadEditor(ShopTask? item) { Title = item?.Title ?? ""; Notes = item?.Notes ?? ""; Kind = item?.Kind ?? "SEO"; Priority = item?.Priority ?? "Normale"; DueDate = new DateTimeOffset((item?.DueDate ?? SelectedDay ?? DateTime.Today)); Done = item?.Done ?? false; SelectListing(item?.ListingId); }
protected override void ItemsUpdated() { OnPropertyChanged(nameof(VisibleItems)); OnPropertyChanged(nameof(Summary)); }
/// <summary>
/// Only while composing a new task does picking a day move its due date; an existing task's date is
/// left alone.
/// </summary>
partial void OnSelectedDayChanged(DateTime? value) { OnPropertyChanged(nameof(VisibleItems)); if (SelectedItem is null && value is not null) DueDate = new DateTimeOffset(value.Value); }
partial void OnOnlySelectedDayChanged(bool value) => OnPropertyChanged(nameof(VisibleItems));
partial void OnShowCompletedChanged(bool value) => OnPropertyChanged(nameof(VisibleItems));
/// <summary>
/// Reusing the selected task's id makes this an update rather than a new task; the due date keeps
/// only its date part, and an empty listing selection saves an empty listing title.
/// </summary>
[RelayCommand] private Task SaveAsync() => RunAsync(async () => { if (string.IsNullOrWhiteSpace(Title) || DueDate is null) throw new ArgumentException("Le titre et l’échéance sont obligatoires."); var id = SelectedItem?.Id ?? Guid.NewGuid(); var item = new ShopTask { Id = id, Title = Title.Trim(), Notes = Notes, Kind = Kind, Priority = Priority, DueDate = DueDate.Value.Date, Done = Done, ListingId = SelectedListing?.Id, ListingTitle = SelectedListing?.Title ?? "" }; await SaveItemAsync(item); });
[RelayCommand] private Task ToggleDoneAsync() => RunAsync(async () => { if (SelectedItem is not null) await SaveItemAsync(SelectedItem with { Done = !SelectedItem.Done }); });
}
