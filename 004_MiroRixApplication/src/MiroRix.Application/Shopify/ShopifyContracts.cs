/*
 * Immutable records that carry shop, media and store-file data; each page record pairs a list with
 * HasNextPage and EndCursor for cursor-based paging.
 */
using System.Text.Json.Serialization;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Callers that leave out the last two arguments get USD with taxes not included.
/// </summary>
public record ShopifyShop(string Id, string Name, string MyshopifyDomain, string CurrencyCode = "USD", bool TaxesIncluded = false);
/// <summary>
/// Only Kind, Url, PreviewUrl and Alt are required; the rest default to null.
/// </summary>
public record ShopifyMedia(string Kind, string Url, string PreviewUrl, string Alt, int? Width = null, int? Height = null, string? Id = null, string? Status = null, string? LocalPath = null);
public record ShopifyMediaPage(List<ShopifyMedia> Media, bool HasNextPage, string? EndCursor, string? UpdatedAt = null);
public record ShopifyStoreFile(string Id, string Type, string Alt, string CreatedAt, string? Status, string? MimeType, string? Url, string? PreviewUrl, int? Width, int? Height, long? SizeBytes);
public record ShopifyStoreFilesPage(List<ShopifyStoreFile> Files, bool HasNextPage, string? EndCursor);
