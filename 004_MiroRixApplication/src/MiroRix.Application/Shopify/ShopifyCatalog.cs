/*
 * Holds one shop's identity, currency and tax setting with its products, keyed drafts and content
 * snapshots; every string and collection starts empty, never null.
 */
namespace MiroRix.Application.Shopify;

public record ShopifyCatalog
{
    public string ShopDomain { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string CurrencyCode { get; init; } = "";
    /// <summary>
    /// Null leaves the tax setting unset, distinct from false.
    /// </summary>
    public bool? TaxesIncluded { get; init; }
    public DateTimeOffset? SynchronizedAt { get; init; }
    public List<ShopifyProduct> Products { get; init; } = [];
    public Dictionary<string, ShopifyDraft> Drafts { get; init; } = [];
    public Dictionary<string, ShopifyContentDraft> ContentDrafts { get; init; } = [];
    public List<ShopifyContentDraft> ContentSnapshots { get; init; } = [];
}
