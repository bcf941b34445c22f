/*
 * Holds a pair of session and visitor counts.
 */
namespace MiroRix.Application.Shopify;

public sealed record ShopifyLiveViewCounts(int Sessions, int Visitors);
