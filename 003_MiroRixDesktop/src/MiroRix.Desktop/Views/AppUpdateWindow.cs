/*
 * Avalonia window whose controls are built from its markup by InitializeComponent at construction.
 */
using Avalonia.Controls;
namespace MiroRix.Desktop.Views;
public partial class AppUpdateWindow : Window
{
public AppUpdateWindow()
{
InitializeComponent();
}
}
