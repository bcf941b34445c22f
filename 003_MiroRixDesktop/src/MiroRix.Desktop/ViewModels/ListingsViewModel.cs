/*
 * Holds the bindable state of the listings screen: the search text and the stock, score, price and
 * video filters, the selected row, detail and history panel visibility, the editable fields of the
 * open listing with its score bands, and the stock totals. The CommunityToolkit source generator
 * turns each [ObservableProperty] partial property into a property that raises change
 * notifications. TagOccurrences is computed on every read. It groups EditTags by
 * TagNormalizer.Normalize, ignoring case, so two tags that normalize to "Gift" and "gift" give one
 * key with a count of 2. ShowDetailPanel combines IsDetailOpen with IsThumbnailView, which is
 * declared in another part of this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtavex.Feedback.Avalonia;
using MiroRix.Application.Listings;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    /// <summary>How often each normalized tag occurs in the edited tag collection.</summary>
    public IReadOnlyDictionary<string, int> TagOccurrences =>
        EditTags
            .GroupBy(TagNormalizer.Normalize, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts as an empty string rather than null, so a new instance never holds a null search
    /// term.
    /// </summary>
    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;

    /// <summary>
    /// Both filters start at All, so a fresh view applies no stock or score restriction.
    /// </summary>
    [ObservableProperty] public partial StockFilter ActiveFilter { get; set; } = StockFilter.All;
    [ObservableProperty] public partial ScoreFilter ScoreFilterValue { get; set; } = ScoreFilter.All;
    [ObservableProperty] public partial decimal? MinPrice { get; set; }
    [ObservableProperty] public partial decimal? MaxPrice { get; set; }
    [ObservableProperty] public partial bool NoVideoOnly { get; set; }
    /// <summary>
    /// Lists every ScoreFilter value in enum order; the list is built once per instance and never
    /// refreshed.
    /// </summary>
    public List<ScoreFilter> ScoreFilterOptions { get; } = System.Enum.GetValues<ScoreFilter>().ToList();

    [ObservableProperty] public partial ListingRowVm? SelectedRow { get; set; }

    /// <summary>
    /// ShowDetailPanel and TableColumnSpan are read-only values derived from IsDetailOpen, so they
    /// raise no notifications of their own; without these attributes their bindings would keep
    /// stale values when the panel opens or closes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowDetailPanel))]
    [NotifyPropertyChangedFor(nameof(TableColumnSpan))]
    [ObservableProperty] public partial bool IsDetailOpen { get; set; }

    /// <summary>The detail panel belongs to the list view - the thumbnail gallery has its own
    /// balanced grid with no empty column to dock it into.</summary>
    public bool ShowDetailPanel => IsDetailOpen && !IsThumbnailView;

    [ObservableProperty] public partial bool IsHistoryVisible { get; set; }
    [ObservableProperty] public partial bool IsSeoDetailsVisible { get; set; }
    [ObservableProperty] public partial string? SeoChecklistSummary { get; set; }
    [ObservableProperty] public partial string? QualityChecklistSummary { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string? StatusMessage { get; set; }

    [ObservableProperty] public partial string? EditTitle { get; set; }
    [ObservableProperty] public partial string? EditDescription { get; set; }
    [ObservableProperty] public partial decimal EditPrice { get; set; }
    [ObservableProperty] public partial int EditQuantity { get; set; }
    /// <summary>
    /// Null means there is no score. The Good/Warning/Bad flags below are independent settable
    /// properties, so whoever sets a score must also set its flags to match.
    /// </summary>
    [ObservableProperty] public partial int? CurrentScore { get; set; }
    [ObservableProperty] public partial bool CurrentScoreIsGood { get; set; }
    [ObservableProperty] public partial bool CurrentScoreIsWarning { get; set; }
    [ObservableProperty] public partial bool CurrentScoreIsBad { get; set; }
    [ObservableProperty] public partial int? CurrentQualityScore { get; set; }
    [ObservableProperty] public partial bool CurrentQualityScoreIsGood { get; set; }
    [ObservableProperty] public partial bool CurrentQualityScoreIsWarning { get; set; }
    [ObservableProperty] public partial bool CurrentQualityScoreIsBad { get; set; }
    [ObservableProperty] public partial string? EditImageUrl { get; set; }
    [ObservableProperty] public partial string? EditReference { get; set; }
    [ObservableProperty] public partial string? LastUpdatedDisplay { get; set; }
    /// <summary>
    /// These totals are plain settable values and are not computed from any collection here.
    /// </summary>
    [ObservableProperty] public partial int TotalCount { get; set; }
    [ObservableProperty] public partial int InStockCount { get; set; }
    [ObservableProperty] public partial int LowStockCount { get; set; }
}
