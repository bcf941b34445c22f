using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;

namespace MiroRix.Desktop;

/// <summary>Affiche une page (ViewModels.XViewModel) dans sa vue (Views.XView) ; une page sans vue
/// affiche la page d'attente.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        // Example: "MiroRix.Desktop.ViewModels.ListingsViewModel" maps to
        // "MiroRix.Desktop.Views.ListingsView". Every "ViewModel" in the name is replaced.
        var name = data!.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        return Type.GetType(name) is { } view
            ? (Control)Activator.CreateInstance(view)!
            : new PlaceholderView { DataContext = new PlaceholderViewModel() };
    }

    /// <summary>
    /// Only view models deriving from ViewModelBase are handled here.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
