/*
 * One page of products, with a next-page flag, end cursor and a retry delay defaulting to zero.
 */
namespace MiroRix.Application.Shopify;

public record ShopifyPage(
    List<ShopifyProduct> Products,
    bool HasNextPage,
    string EndCursor,
    int RetryAfterMs = 0);
