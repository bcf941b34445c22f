/*
 * Order card model built from stored order columns plus an optional receipt fetched from Etsy.
 * Receipt values win, and stored ones fill in where the receipt or its value is null. Status flags
 * are derived from both, and StatusDisplay ranks them: canceled, shipped, refunded, to prepare,
 * then payment pending. Only IsSelected notifies, and each change calls the callback passed to the
 * constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MiroRix.Desktop.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using EtsyOrder = MiroRix.Application.Etsy.EtsyOrderData;

namespace MiroRix.Desktop.Models;

public partial class OrderRowVm(Action? selectionChanged = null) : ObservableObject
{
    /// <summary>
    /// Optional; when null, selection changes only raise PropertyChanged.
    /// </summary>
    private readonly Action? _selectionChanged = selectionChanged;

    public int Id { get; init; }
    public long RemoteId { get; init; }
    public decimal TotalAmount { get; init; }
    public string Currency { get; init; } = "";
    public string Status { get; init; } = "";
    public string? BuyerName { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public List<OrderItemRowVm> Items { get; init; } = [];
    public EtsyOrder? Receipt { get; init; }
    public string? StoredShippingAddress { get; init; }
    public string? StoredBuyerMessage { get; init; }
    public string? StoredGiftMessage { get; init; }

    public DateTimeOffset? CreatedAt => Receipt?.CreatedAt ?? UpdatedAt;
    public string CreatedDisplay => CreatedAt?.ToLocalTime().ToString("g") ?? UiText.Get("m911120395bd33399");
    /// <summary>
    /// Trim drops the trailing space when Currency is empty.
    /// </summary>
    public string TotalDisplay => $"{TotalAmount:N2} {Currency}".Trim();
    public string CustomerDisplay => !string.IsNullOrWhiteSpace(BuyerName)
        ? BuyerName!
        : UiText.Get("medf3c28b2b4c5c0a");
    /// <summary>
    /// First character of CustomerDisplay, uppercased: a buyer name starting with "b" gives "B".
    /// </summary>
    public string CustomerInitial => CustomerDisplay[..1].ToUpperInvariant();
    /// <summary>
    /// Sums quantities, not lines: two items with quantities 2 and 3 give 5.
    /// </summary>
    public int ItemCount => Items.Sum(item => item.Quantity);
    public string ItemsCountDisplay => string.Format(UiText.Get("orders_item_count"), ItemCount);
    /// <summary>
    /// The receipt's canceled flag alone suffices; otherwise both spellings of the status are
    /// accepted, ignoring case.
    /// </summary>
    public bool IsCanceled => Receipt?.IsCanceled == true
        || Status.Equals("canceled", StringComparison.OrdinalIgnoreCase)
        || Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Cancellation overrides any shipping evidence, whether a receipt ship date or a "completed"
    /// status.
    /// </summary>
    public bool IsShipped => !IsCanceled && (Receipt?.ShippedAt is not null
        || Status.Equals("completed", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// When a receipt supplies a value it decides alone; otherwise "paid" or "completed" status
    /// counts as paid.
    /// </summary>
    public bool IsPaid => Receipt?.IsPaid is { } paid
        ? paid
        : Status.Equals("paid", StringComparison.OrdinalIgnoreCase)
          || Status.Equals("completed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers the receipt's status; underscores and dashes become spaces, so "partially_refunded"
    /// contains "refund". Case is kept, and the comparisons ignore it.
    /// </summary>
    private string NormalizedStatus => (Receipt?.Status ?? Status)
        .Trim()
        .Replace('_', ' ')
        .Replace('-', ' ');

    /// <summary>
    /// Une commande remboursée fait partie des commandes terminées, sans être
    /// visuellement confondue avec celles qui attendent un envoi.
    /// </summary>
    public bool IsRefunded => NormalizedStatus.Contains(
        "refund",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Commande réellement payée et non expédiée : seules celles-ci apparaissent
    /// dans les commandes pour lesquelles l'utilisateur attend un envoi.
    /// </summary>
    public bool IsToPrepare =>
        IsPaid
        && NormalizedStatus.Equals("paid", StringComparison.OrdinalIgnoreCase)
        && !IsCanceled
        && !IsShipped;

    /// <summary>
    /// Commande dans la liste Etsy mais non validée comme payée.
    /// </summary>
    public bool IsPaymentPending =>
        !IsPaid && !IsShipped && !IsCanceled && !IsRefunded;

    /// <summary>
    /// The check order sets priority, so a canceled, refunded order shows as canceled. A paid order
    /// whose status isn't exactly "paid" also ends on the last label.
    /// </summary>
    public string StatusDisplay => IsCanceled
        ? UiText.Get("orders_status_cancelled")
        : IsShipped
            ? UiText.Get("orders_status_shipped")
            : IsRefunded
                ? UiText.Get("orders_status_refunded")
                : IsToPrepare
                    ? UiText.Get("orders_status_prepare")
                    : UiText.Get("orders_status_payment_pending");

    /// <summary>
    /// Dims cards that need no further action.
    /// </summary>
    public double CardOpacity => IsShipped || IsCanceled || IsRefunded ? 0.55 : 1;
    public bool CanShip => IsToPrepare;

    /// <summary>
    /// Uses the first item with a non-blank image URL, and is null if there is none.
    /// </summary>
    public string? MainImage => Items.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.ImageUrl))?.ImageUrl;
    public bool HasImage => !string.IsNullOrWhiteSpace(MainImage);
    /// <summary>
    /// ?? falls back only on null, so an empty receipt address hides the stored one.
    /// </summary>
    public bool HasShippingDetails => !string.IsNullOrWhiteSpace(Receipt?.ShippingAddress ?? StoredShippingAddress);
    public string ShippingAddress => Receipt?.ShippingAddress ?? StoredShippingAddress ?? "";
    public string BuyerMessage => Receipt?.BuyerMessage ?? StoredBuyerMessage ?? "";
    public bool HasBuyerMessage => !string.IsNullOrWhiteSpace(BuyerMessage);
    public string GiftMessage => Receipt?.GiftMessage ?? StoredGiftMessage ?? "";
    public bool HasGiftMessage => !string.IsNullOrWhiteSpace(GiftMessage);
    /// <summary>
    /// Joins only the non-blank parts: both give "carrier · code", one gives that value alone, none
    /// gives "".
    /// </summary>
    public string TrackingSummary => string.Join(" · ", new[]
    {
        Receipt?.CarrierName,
        Receipt?.TrackingCode
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Based on the tracking code only; a carrier name by itself doesn't count.
    /// </summary>
    public bool HasTracking => !string.IsNullOrWhiteSpace(Receipt?.TrackingCode);

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so the callback runs
    /// once per real toggle.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _selectionChanged?.Invoke();
}
