/*
 * Enumerations for stock, score and attention filters on app listings, where All is the zero value
 * of the stock and score filters.
 */
namespace MiroRix.Desktop.ViewModels;

public enum StockFilter
{
    All,
    InStock,
    OutOfStock,
    LowStock
}

public enum ScoreFilter
{
    All,
    Good,
    Medium,
    Low
}

public enum ListingAttentionFilter
{
    /// <summary>
    /// None is the zero value, so a default ListingAttentionFilter is None.
    /// </summary>
    None,
    MissingTags,
    MissingAltText,
    MissingVideos,
    UnclearTitles,
    UnknownAltText,
    UnknownVideos,
    RepeatedTitles
}
