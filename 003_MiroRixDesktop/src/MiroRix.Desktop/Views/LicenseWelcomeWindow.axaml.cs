/*
 * Closes this window whenever its license welcome view model raises CloseRequested.
 */
using Avalonia.Controls;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class LicenseWelcomeWindow : Window
{
    public LicenseWelcomeWindow()
    {
        InitializeComponent();

        // Subscribing when DataContext changes covers a view model assigned after the constructor
        // has run.
        this.DataContextChanged += (_, _) =>
        {
            if (DataContext is LicenseWelcomeViewModel vm)
            {
                vm.CloseRequested += Close;
            }
        };
    }
}
