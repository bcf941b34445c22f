/*
 * Declares an awaitable confirmation prompt that returns a bool, with "Confirmer" as the default
 * label and isDestructive true by default.
 */
namespace MiroRix.Desktop.Services;

public interface IDialogService
{
    Task<bool> ConfirmAsync(
        string title,
        string message,
        string confirmLabel = "Confirmer",
        bool isDestructive = true);
}
