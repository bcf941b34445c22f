/*
 * Input for creating a product: title, HTML description, SEO text and tags, with Status defaulting
 * to "DRAFT".
 */
namespace MiroRix.Application.Shopify;

public record ShopifyProductCreateDraft(
    string Title,
    string DescriptionHtml,
    string SeoTitle,
    string SeoDescription,
    string[] Tags,
    string Status = "DRAFT");
