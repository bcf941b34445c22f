/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class MediaWorkspaceView : UserControl
{
    public MediaWorkspaceView()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}
