/*
 * Immutable order-line row for display; whitespace-only fields count as absent in the Has flags.
 */
using System.Text.Json;
using MiroRix.Domain.Entities;

namespace MiroRix.Desktop.Models;

public record OrderItemRowVm(string Title, int Quantity, decimal UnitPrice, string Currency,
                             string ImageUrl, string Options, string Personalization, string Reference = "")
{
    public bool HasImage          => !string.IsNullOrWhiteSpace(ImageUrl);
    public bool HasOptions        => !string.IsNullOrWhiteSpace(Options);
    public bool HasPersonalization => !string.IsNullOrWhiteSpace(Personalization);
    public bool HasReference      => !string.IsNullOrWhiteSpace(Reference);
    public string QuantityDisplay => $"×{Quantity}";
    /// <summary>
    /// Line total, not unit price: 12.50 × 3 gives "37.50 EUR" in en-US; Trim drops the trailing
    /// space when Currency is empty.
    /// </summary>
    public string PriceDisplay    => $"{(UnitPrice * Quantity):N2} {Currency}".Trim();
}
