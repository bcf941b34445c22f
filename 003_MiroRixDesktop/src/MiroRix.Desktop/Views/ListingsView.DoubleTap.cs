/*
 * Runs the view model's edit command for the listing row under a tap, ignoring taps on buttons and
 * checkboxes and taps outside any row.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;
using System.Linq;

namespace MiroRix.Desktop.Views;

public partial class ListingsView : UserControl
{
    private void OpenListingOnDoubleTap(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (DataContext is not ListingsViewModel vm || e.Source is not Avalonia.Visual source)
            return;

        // Holds the tapped visual and all its ancestors, so both checks below see every enclosing
        // control.
        var chain = source.GetSelfAndVisualAncestors().ToList();

        // don't hijack taps on interactive chrome
        if (chain.OfType<Button>().Any() || chain.OfType<CheckBox>().Any())
            return;

        // The innermost grid row or list item supplies the row; any other DataContext type yields
        // null.
        ListingRowVm? row = chain
            .OfType<Control>()
            .FirstOrDefault(c => c is DataGridRow || c is ListBoxItem)?.DataContext as ListingRowVm;

        if (row is null || !vm.EditListingCommand.CanExecute(row))
            return;

        vm.EditListingCommand.Execute(row);
        // Only an executed edit marks the tap handled, so ignored taps still reach other handlers.
        e.Handled = true;
    }
}
