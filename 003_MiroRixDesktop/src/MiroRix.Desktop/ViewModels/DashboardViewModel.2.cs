/*
 * Backs the dashboard view with score, quality, stock and sync counters, attention cards, and
 * activity and priority lists, all exposed for binding. The constructor stores the shared
 * workspace state and loads at once, and the Refresh command reloads through the same Load path.
 * Selecting an attention filter routes the user. Upload filters pass their target items to the
 * workspace, and every other filter passes itself to the catalog.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Listings;
using MiroRix.Desktop.Composition;
using MiroRix.Infrastructure.History;

namespace MiroRix.Desktop.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly WorkspaceState workspaceState;

    [ObservableProperty] public partial int LowScoreCount { get; set; }
    [ObservableProperty] public partial int MediumScoreCount { get; set; }
    [ObservableProperty] public partial int GoodScoreCount { get; set; }
    [ObservableProperty] public partial int UnscoredCount { get; set; }
    [ObservableProperty] public partial string CoverageDisplay { get; set; } = string.Empty;
    [ObservableProperty] public partial string? AverageScoreDisplay { get; set; }
    /// <summary>
    /// Constant upper bound of 100 for bound charts; it raises no change notification.
    /// </summary>
    public int ChartMaximum => 100;
    [ObservableProperty] public partial string QualityAverageScoreDisplay { get; set; } = "–";
    [ObservableProperty] public partial int GoodQualityScoreCount { get; set; }
    [ObservableProperty] public partial int MediumQualityScoreCount { get; set; }
    [ObservableProperty] public partial int LowQualityScoreCount { get; set; }
    [ObservableProperty] public partial int UnscoredQualityCount { get; set; }
    [ObservableProperty] public partial int LowStockCount { get; set; }
    [ObservableProperty] public partial int OutOfStockCount { get; set; }
    [ObservableProperty] public partial int MissingPhotosCount { get; set; }
    [ObservableProperty] public partial int IncompleteTagsCount { get; set; }
    [ObservableProperty] public partial int PendingSyncCount { get; set; }
    [ObservableProperty] public partial ListingAttentionCards AttentionCards { get; set; }

    [RelayCommand]
    private void ShowAttention(ListingAttentionFilter destination)
    {
        // Upload filters hand over only the items the evaluator picks as upload targets. The
        // return stops them from also going to the catalog.
        if (destination.Kind == AttentionFilterKind.Upload)
        {
            workspaceState.UseUploadHandoff(AttentionFilterEvaluator.UploadTargets(destination.Items));
            host.NavigateToWorkspace();

            return;
        }

        // The handoff is stored before navigating so it is in place when the catalog opens.
        workspaceState.UseAttentionHandoff(destination);
        host.NavigateToCatalog();
    }

    [RelayCommand]
    private partial void OpenPriority(DashboardPriority priority);

    public ObservableCollection<DashboardActivity> Activities { get; } = new();
    public ObservableCollection<DashboardPriority> Priorities { get; } = new();
    public string? DataNotice { get; set => SetProperty(ref field, value); }

    /// <summary>
    /// Computed from the collection counts on each read, with no notification of their own when
    /// items change.
    /// </summary>
    public bool HasPriorities => Priorities.Count > 0;

    public bool HasActivities => Activities.Count > 0;

    public DashboardViewModel(WorkspaceState workspaceState)
    {
        this.workspaceState = workspaceState;

        // Counters and lists are filled during construction, before any view binds to them.
        Load();
    }

    [RelayCommand]
    private void Refresh()
    {
        Load();
    }
}
