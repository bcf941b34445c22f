/*
 * Carries one Shopify content entry's full HTML body, summary and SEO fields.
 */
namespace MiroRix.Application.Shopify;

/// <summary>
/// The three blog fields and Tags default to null when omitted, and IsPublished is nullable.
/// </summary>
public record ShopifyContentDetail(
    string Id,
    string Resource,
    string Title,
    string Handle,
    string BodyHtml,
    string SummaryHtml,
    string SeoTitle,
    string SeoDescription,
    bool? IsPublished,
    string UpdatedAt,
    string BlogId = null,
    string BlogTitle = null,
    string BlogHandle = null,
    string[] Tags = null);
