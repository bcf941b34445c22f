/*
 * Lists the bulk edits that can be applied to listings: adding or removing tags, title changes and
 * price changes.
 */
namespace MiroRix.Application.Listings;

public enum BulkActionType
{
    AddTag,
    RemoveTag,
    PrefixTitle,
    SuffixTitle,
    ReplaceInTitle,
    PriceChangePercent,
    PriceChangeFixed,
}
