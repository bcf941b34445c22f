/*
 * Shows the view model's selected order and lets the user copy its shipping address, buyer message
 * or gift message to the clipboard, or add a shipment through a modal dialog. Each handler reads
 * SelectedOrder again at click time, so it acts on whichever order is current. Clipboard outcomes
 * are reported through the view model's StatusMessage. The shipment dialog is built in code,
 * checks its input, then passes the carrier and tracking code to CreateShipmentAsync before
 * closing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class OrderDetailsWindow : Window
{
    /// <summary>
    /// Also used as DataContext, so the markup bindings and these handlers share the same
    /// SelectedOrder.
    /// </summary>
    private readonly OrdersViewModel? _viewModel;

    public OrderDetailsWindow()
        : this(null)
    {
    }

    public OrderDetailsWindow(OrdersViewModel? viewModel)
    {
        _viewModel = viewModel;
        // Set before InitializeComponent so the loaded markup binds to the view model from the
        // start.
        DataContext = viewModel;
        InitializeComponent();
    }

    private void CloseDetails(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OpenShipmentDialog(object? sender, RoutedEventArgs e)
    {
        var order = _viewModel!.SelectedOrder;
        // When no order is selected, CanShip evaluates to null, and `!= true` treats that the same
        // as false.
        if (order?.CanShip != true) return;

        await ShowShipmentDialogAsync(order);
    }

    private async void CopyShippingAddress(object? sender, RoutedEventArgs e)
    {
        var order = _viewModel!.SelectedOrder;
        // When the flag is false or no order is selected, nothing is copied and the status message
        // stays unchanged.
        if (order?.HasShippingDetails == true) await CopyTextAsync(order.ShippingAddress);
    }

    private async void CopyBuyerMessage(object? sender, RoutedEventArgs e)
    {
        var order = _viewModel!.SelectedOrder;
        if (order?.HasBuyerMessage == true) await CopyTextAsync(order.BuyerMessage);
    }

    private async void CopyGiftMessage(object? sender, RoutedEventArgs e)
    {
        var order = _viewModel!.SelectedOrder;
        if (order?.HasGiftMessage == true) await CopyTextAsync(order.GiftMessage);
    }

    /// <summary>
    /// Sets one of three status messages: unavailable when there is no top-level clipboard, copied
    /// on success, and failed when getting the clipboard or SetTextAsync throws.
    /// </summary>
    private async Task CopyTextAsync(string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                _viewModel!.StatusMessage = UiText.Get("orders_copy_unavailable");
                return;
            }

            await clipboard.SetTextAsync(text);
            _viewModel!.StatusMessage = UiText.Get("orders_copied");
        }
        catch
        {
            _viewModel!.StatusMessage = UiText.Get("orders_copy_failed");
        }
    }

    private async Task ShowShipmentDialogAsync(OrderRowVm order)
    {
        // The first carrier is preselected. If Carriers is empty, FirstOrDefault gives null, so
        // confirm fails validation.
        var carrier = new ComboBox
        {
            ItemsSource = _viewModel!.Carriers,
            SelectedItem = _viewModel.Carriers.FirstOrDefault(),
            DisplayMemberBinding = new Avalonia.Data.Binding("Name"),
            MinWidth = 360
        };
        var tracking = new TextBox
        {
            PlaceholderText = UiText.Get("orders_tracking_code"),
            MaxLength = 255
        };
        var error = new TextBlock
        {
            Foreground = Avalonia.Media.Brushes.Firebrick,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = false
        };
        var confirm = new Button { Content = UiText.Get("orders_add_tracking") };
        confirm.Classes.Add("primary");
        var cancel = new Button { Content = UiText.Get("m46ad3916f6a09798") };
        // The title inserts the RemoteId with a '#' prefix, so RemoteId 123 appears as "#123".
        var dialog = new Window
        {
            Title = string.Format(UiText.Get("orders_tracking_dialog_title"), $"#{order.RemoteId}"),
            Width = 500,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = UiText.Get("orders_tracking_dialog_hint"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    carrier,
                    tracking,
                    error,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, confirm }
                    }
                }
            }
        };
        cancel.Click += (_, _) => dialog.Close();
        confirm.Click += async (_, _) =>
        {
            // Confirm needs an EtsyCarrierOption and a trimmed tracking code of at least 2
            // characters. For example, " A " trims to "A" and is rejected, which shows the error
            // and leaves the dialog open.
            if (carrier.SelectedItem is not EtsyCarrierOption selectedCarrier ||
                string.IsNullOrWhiteSpace(tracking.Text) ||
                tracking.Text.Trim().Length < 2)
            {
                error.Text = UiText.Get("orders_tracking_required");
                error.IsVisible = true;
                return;
            }

            // Disabling confirm keeps a second click from starting another shipment while
            // CreateShipmentAsync runs. The dialog closes once that call returns.
            confirm.IsEnabled = false;
            await _viewModel.CreateShipmentAsync(order, selectedCarrier, tracking.Text.Trim());
            dialog.Close();
        };
        // With this window as owner, the dialog is modal and centred on it, and the await lasts
        // until the dialog closes.
        await dialog.ShowDialog(this);
    }
}
