/*
 * Shows a modal confirmation dialog and reports the user's choice as a bool. ShowAsync builds the
 * window, translates its title, message and button label, colours the confirm button, then awaits
 * the dialog. The two buttons close it with false or true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Views;

public partial class ConfirmDialogWindow : Window
{
    public ConfirmDialogWindow()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => CloseWithResult(false);
        ConfirmButton.Click += (_, _) => CloseWithResult(true);
    }

    public static async Task<bool> ShowAsync(Window owner, string title, string message, string confirmLabel, bool isDestructive)
    {
        var window = new ConfirmDialogWindow();
        window.TitleText.Text = UiText.Translate(title);
        window.MessageText.Text = UiText.Translate(message);
        window.ConfirmButton.Content = UiText.Translate(confirmLabel);

        var key = isDestructive ? "DangerBrush" : "AccentPurpleBrush";
        // If there is no running application, the key is not found, or the resource is not a
        // brush, the confirm button keeps its existing background.
        if (Avalonia.Application.Current?.TryFindResource(key, out var resource) == true && resource is IBrush brush)
        {
            window.ConfirmButton.Background = brush;
        }

        // Completes only when the window closes; the value passed to Close by CloseWithResult
        // becomes the result.
        return await window.ShowDialog<bool>(owner);
    }

    private void CloseWithResult(bool result)
    {
        Close(result);
    }
}
