/*
 * Defines Shopify content list rows, plus a page that pairs a list of them with HasNextPage and an
 * EndCursor string.
 */
using System.Collections.Generic;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Timestamps are kept as strings, and BlogTitle, ImageUrl and BlogHandle default to null.
/// </summary>
public record ShopifyContentItem(
    string Id,
    string Title,
    string Handle,
    string Resource,
    bool? IsPublished,
    string PublishedAt,
    string UpdatedAt,
    string Summary,
    string SeoTitle,
    string SeoDescription,
    string BlogTitle = null,
    string ImageUrl = null,
    string BlogHandle = null);

public record ShopifyContentPage(List<ShopifyContentItem> Items, bool HasNextPage, string EndCursor);
