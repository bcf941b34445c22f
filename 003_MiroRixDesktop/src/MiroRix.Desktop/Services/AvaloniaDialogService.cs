/*
 * Asks the user to confirm an action through a modal dialog owned by the current top-level window.
 */
using Avalonia.Controls;
using MiroRix.Desktop.Views;

namespace MiroRix.Desktop.Services;

public class AvaloniaDialogService : IDialogService
{
    private readonly TopLevelProvider _topLevelProvider;

    public AvaloniaDialogService(TopLevelProvider topLevelProvider)
    {
        _topLevelProvider = topLevelProvider;
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmLabel = "Confirmer", bool isDestructive = true)
    {
        // Without a Window owner, the request counts as declined and returns false.
        if (_topLevelProvider.Current is not Window owner)
        {
            return false;
        }

        return await ConfirmDialogWindow.ShowAsync(owner, title, message, confirmLabel, isDestructive);
    }
}
