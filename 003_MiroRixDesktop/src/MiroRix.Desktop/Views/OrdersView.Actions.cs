/*
 * Code-behind for the orders screen. It activates the OrdersViewModel only while the view is in
 * the visual tree and has that view model as its DataContext, and deactivates it otherwise. Button
 * handlers take an order either from the row that raised the click or from the view model's
 * current selection. They open a details window, open a tracking dialog built in code, or copy
 * order text to the clipboard. Results are reported through the view model's StatusMessage.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class OrdersView : UserControl
{
    /// <summary>
    /// Set and cleared by the attach and detach handlers in the constructor; UpdateSubscription
    /// combines it with DataContext to decide which view model should be active.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// The view model that last received Activate without a matching Deactivate; null when none is
    /// active.
    /// </summary>
    private OrdersViewModel? _activeViewModel;

    public OrdersView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => { _attached = true; UpdateSubscription(); };
        DetachedFromVisualTree += (_, _) => { _attached = false; UpdateSubscription(); };
        // React to the DataContext changing as well as to tree attach/detach.
        DataContextChanged += (_, _) => UpdateSubscription();
    }

    /// <summary>
    /// Example: if DataContext is swapped while attached, the old model is deactivated and then the
    /// new one is activated. On detach, wanted is null, so the model is only deactivated. The
    /// reference check keeps a repeated event from calling Activate twice on the same model.
    /// </summary>
    private void UpdateSubscription()
    {
        var wanted = _attached ? DataContext as OrdersViewModel : null;
        if (ReferenceEquals(wanted, _activeViewModel)) return;
        _activeViewModel?.Deactivate();
        _activeViewModel = wanted;
        _activeViewModel?.Activate();
    }

    /// <summary>
    /// The clicked control's DataContext is the order row; it is made the selection before the
    /// details window opens on the view model.
    /// </summary>
    private async void OpenOrderDetailsForOrder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm ||
            (sender as Control)?.DataContext is not OrderRowVm order) return;

        vm.SelectedOrder = order;
        Window details = new OrderDetailsWindow(vm);
        // Clears the selection on close only if it still points at this order, so a row picked
        // while the window was open is kept.
        details.Closed += (_, _) => { if (ReferenceEquals(vm.SelectedOrder, order)) vm.SelectedOrder = null; };

        // Modal over the owning window when the view is hosted in a Window; otherwise the window
        // opens non-modally.
        if (TopLevel.GetTopLevel(this) is Window owner)
            await details.ShowDialog(owner);
        else
            details.Show();
    }

    /// <summary>
    /// Works on the current selection and does nothing unless that order exists and can ship.
    /// </summary>
    private async void OpenShipmentDialog(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm) return;
        var order = vm.SelectedOrder;
        if (order is not { CanShip: true }) return;
        await ShowShipmentDialogAsync(vm, order);
    }

    /// <summary>
    /// Row-level variant: selects the clicked row first, then opens the same dialog.
    /// </summary>
    private async void OpenShipmentDialogForOrder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm ||
            (sender as Control)?.DataContext is not OrderRowVm order ||
            !order.CanShip) return;

        vm.SelectedOrder = order;
        await ShowShipmentDialogAsync(vm, order);
    }

    private async void CopyShippingAddress(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm) return;
        var order = vm.SelectedOrder;
        // The property pattern also fails for a null selection, so nothing is copied.
        if (order is { HasShippingDetails: true })
            await CopyTextAsync(vm, order.ShippingAddress);
    }

    private async void CopyBuyerMessage(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm) return;
        var order = vm.SelectedOrder;
        if (order is { HasBuyerMessage: true })
            await CopyTextAsync(vm, order.BuyerMessage);
    }

    private async void CopyGiftMessage(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm) return;
        var order = vm.SelectedOrder;
        if (order is { HasGiftMessage: true })
            await CopyTextAsync(vm, order.GiftMessage);
    }

    /// <summary>
    /// Any exception while getting or writing the clipboard becomes a failure status message rather
    /// than leaving the async void caller.
    /// </summary>
    private async Task CopyTextAsync(OrdersViewModel vm, string text)
    {
        try
        {
            // No clipboard is available without a top level, for example when the view is
            // detached.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                vm.StatusMessage = Localization.UiText.Get("orders_copy_unavailable");
                return;
            }

            await clipboard.SetTextAsync(text);
            vm.StatusMessage = Localization.UiText.Get("orders_copied");
        }
        catch
        {
            vm.StatusMessage = Localization.UiText.Get("orders_copy_failed");
        }
    }

    private async Task ShowShipmentDialogAsync(OrdersViewModel vm, OrderRowVm order)
    {
        // Preselects the first carrier. With an empty list the selection is null, which the
        // confirm check rejects.
        var carrier = new ComboBox
        {
            ItemsSource = vm.Carriers,
            SelectedItem = vm.Carriers.FirstOrDefault(),
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(EtsyCarrierOption.Name)),
            MinWidth = 360,
        };
        var tracking = new TextBox { PlaceholderText = Localization.UiText.Get("orders_tracking_code"), MaxLength = 255 };
        var error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var confirm = new Button { Content = Localization.UiText.Get("orders_add_tracking") };
        confirm.Classes.Add("primary");
        var cancel = new Button { Content = Localization.UiText.Get("m46ad3916f6a09798") };

        var dialog = new Window
        {
            Title = string.Format(Localization.UiText.Get("orders_tracking_dialog_title"), $"#{order.RemoteId}"),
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
                        Text = Localization.UiText.Get("orders_tracking_dialog_hint"),
                        TextWrapping = TextWrapping.Wrap,
                    },
                    carrier,
                    tracking,
                    error,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, confirm },
                    },
                },
            },
        };

        cancel.Click += (_, _) => dialog.Close();
        confirm.Click += async (_, _) =>
        {
            // Requires a carrier and a trimmed tracking code of at least two characters. Example:
            // " A " trims to "A", length 1, so the error shows and the dialog stays open.
            if (carrier.SelectedItem is not EtsyCarrierOption selectedCarrier ||
                string.IsNullOrWhiteSpace(tracking.Text) ||
                tracking.Text.Trim().Length < 2)
            {
                error.Text = Localization.UiText.Get("orders_tracking_required");
                error.IsVisible = true;
                return;
            }

            // Disabled while the shipment call is awaited, so further clicks cannot send a second
            // request.
            confirm.IsEnabled = false;
            await vm.CreateShipmentAsync(order, selectedCarrier, tracking.Text.Trim());
            dialog.Close();
        };

        // Uses the same owner rule as the details window: modal when hosted in a Window, otherwise
        // non-modal.
        if (TopLevel.GetTopLevel(this) is Window owner)
            await dialog.ShowDialog(owner);
        else
            dialog.Show();
    }
}
