/*
 * Describes one order line for display: ordered and current quantities, SKU, image, and optional
 * preformatted option, attribute and price text.
 */
namespace MiroRix.Application.Shopify;

public record ShopifyOrderLineItem(
    string Id,
    string Name,
    string Title,
    string VariantTitle,
    int Quantity,
    int CurrentQuantity,
    string Sku,
    string ImageUrl,
    string ImageAlt,
    int? ImageWidth = null,
    int? ImageHeight = null,
    string OptionsDisplay = "",
    string CustomAttributesDisplay = "",
    string? PriceDisplay = null);
