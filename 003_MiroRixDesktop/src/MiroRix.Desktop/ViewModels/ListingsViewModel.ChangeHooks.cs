/*
 * Property-change hooks that refresh the date display, re-filter listings, sync row checks with
 * the page check box and copy sales messages to the status line.
 */
namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    partial void OnEndDateChanged(DateTimeOffset? value)
    {
        OnPropertyChanged(nameof(DateRangeDisplay));
        // Only the custom period uses the end date, so other periods skip re-filtering.
        if (Period == "Personnalisée") ApplyFilter(true);
    }

    partial void OnAllPageCheckedChanged(bool? value)
    {
        // Skips updates made internally, preventing re-entry, and ignores the indeterminate null
        // state.
        if (_updatingChecks || !value.HasValue) return;
        foreach (var l in Listings) l.IsChecked = value.Value;
        UpdateChecks();
    }

    partial void OnBestSellersOnlyChanged(bool value)
    {
        if (value)
        {
            SalesStatsEnabled = true;
            if (!_hasSalesSnapshot) SalesActionMessage = "Chargement du relevé nécessaire pour classer les best-sellers. Utilisez Actualiser les ventes si la lecture ne démarre pas.";
        }
        ApplyFilter(true);
    }

    partial void OnSalesActionMessageChanged(string? value) => StatusMessage = value;
}
