/*
 * Pairs an unchanged listing row with an observable IsSelected flag for selection-bound lists.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MiroRix.Desktop.Models;

public partial class SelectableListingRowVm : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public ListingRowVm Row { get; }
    public SelectableListingRowVm(ListingRowVm row) => Row = row;
}
