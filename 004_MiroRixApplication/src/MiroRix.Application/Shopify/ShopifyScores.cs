/*
 * Score buckets for Shopify, with Unscored kept apart from the three graded levels.
 */
namespace MiroRix.Application.Shopify;

public enum ShopifyScoreBucket { Good, Medium, Low, Unscored }
