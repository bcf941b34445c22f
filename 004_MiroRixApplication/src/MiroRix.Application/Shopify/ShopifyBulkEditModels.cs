/*
 * Immutable records carry a bulk product edit: the requested edits, one result per product that
 * pairs the product with its edited draft, and an optional collection membership change.
 */
using System.Collections.Generic;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Every parameter has a default, so callers set only what they use; a null StockDelta differs from
/// a delta of zero, and AddToCollection defaults to true.
/// </summary>
public sealed record ShopifyBulkEditInput(
    string TitleTemplate = "",
    string SeoTitleTemplate = "",
    string SeoDescriptionTemplate = "",
    string TagsToAdd = "",
    string TagsToRemove = "",
    string PriceAdjustment = "",
    string PricePercent = "",
    string CurrencyCode = "",
    int? StockDelta = null,
    string StockLocationId = "",
    string SearchText = "",
    string ReplacementText = "",
    bool ReplaceTitle = false,
    bool ReplaceDescriptionHtml = false,
    bool ReplaceSeoTitle = false,
    bool ReplaceSeoDescription = false,
    bool SearchCaseSensitive = false,
    string CollectionId = "",
    string CollectionTitle = "",
    bool CollectionIsSmart = false,
    bool AddToCollection = true);

/// <summary>
/// WasMember records whether the product was already in the collection, alongside whether it is
/// being added.
/// </summary>
public sealed record ShopifyBulkCollectionChange(
    string CollectionId,
    string CollectionTitle,
    bool Add,
    bool WasMember);

public sealed record ShopifyBulkEditChange(
    ShopifyProduct Product,
    ShopifyDraft Draft,
    string ChangedFields,
    ShopifyDraft? OriginalDraft = null,
    List<ShopifyInventoryAdjustmentBatch>? InventoryAdjustments = null,
    bool HasProductChanges = true,
    IReadOnlyList<ShopifyCollection>? CurrentCollections = null,
    ShopifyBulkCollectionChange? CollectionChange = null)
{
    /// <summary>
    /// The before title comes from Product and the after title from Draft.
    /// </summary>
    public string BeforeTitle => Product.Title;

    public string AfterTitle => Draft.Title;
}
