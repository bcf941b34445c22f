using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MiroRix.Desktop.ViewModels;
using MiroRix.Domain.Models;

namespace MiroRix.Desktop.Views;

public partial class MediaWorkspaceView : UserControl
{
    public MediaWorkspaceView()
    {
        InitializeComponent();
    }
}
