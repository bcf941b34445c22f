/*
 * Holds a title and a roadmap phase as bindable strings, both starting empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MiroRix.Desktop.ViewModels;

public partial class PlaceholderViewModel : ViewModelBase
{
    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string roadmapPhase = string.Empty;
}
