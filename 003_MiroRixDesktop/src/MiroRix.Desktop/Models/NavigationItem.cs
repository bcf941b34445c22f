/*
 * Menu entry; group headers can't be selected, and CreateViewModel, when set, builds that page's
 * view model on demand.
 */
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Models;

public class NavigationItem
{
    public required string Title { get; init; }

    public bool IsGroupHeader { get; init; }

    public bool IsSelectable => !IsGroupHeader;

    public Func<ViewModelBase>? CreateViewModel { get; init; }
}
