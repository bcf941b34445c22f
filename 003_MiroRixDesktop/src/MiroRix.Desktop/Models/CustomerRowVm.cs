/*
 * Customer row with init-only identity data and a toolkit-generated Notes property that raises
 * change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MiroRix.Desktop.Models;

public partial class CustomerRowVm : ObservableObject
{
    public int    Id          { get; init; }
    public string DisplayName { get; init; } = "";
    public int    TotalOrders { get; init; }
    [ObservableProperty] private string? _notes;
}
