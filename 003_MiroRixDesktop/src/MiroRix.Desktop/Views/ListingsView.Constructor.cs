/*
 * Creates the listings user control and loads its markup layout when constructed.
 */
using Avalonia.Controls;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class ListingsView : UserControl
{
    public ListingsView()
    {
        InitializeComponent();
    }
}
