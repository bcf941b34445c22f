/*
 * Builds a preview of one bulk edit for a single Shopify product by layering the request over the
 * local draft, or over the loaded product when no draft exists. Text fields go through templates
 * first, then search/replace, then length checks; variant prices, tags, stock batches and
 * collection membership follow in that order. Each step throws ArgumentException with a French
 * message on bad input, so nothing is returned unless every requested part is valid. The result
 * carries a new draft, a comma-joined list of changed areas, optional inventory batches and an
 * optional collection change, or null when nothing differs.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace MiroRix.Application.Shopify;

/// <summary>
/// Plans edits apply to the same product title, description, SEO and tags while leaving inapplicable
/// fields untouched. Product handles intentionally are not editable here because changing them would
/// silently break storefront links.
/// </summary>
public static class ShopifyBulkEditPlanner
{
    /// <summary>
    /// Caches decimal digits per ISO currency code, ignoring case, so the culture scan in
    /// CurrencyFractionDigits is skipped for codes already seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, int> CurrencyDigits = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when no area differs. inventoryRows is only read when StockDelta is set, and
    /// currentCollections must be non-null whenever CollectionId is set.
    /// </summary>
    public static ShopifyBulkEditChange? Plan(ShopifyProduct product, ShopifyDraft? localDraft,
        ShopifyBulkEditInput input, IReadOnlyList<ShopifyInventoryRow>? inventoryRows = null,
        IReadOnlyList<ShopifyCollection>? currentCollections = null)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(input);
        // Draft values take precedence over the product, so repeated bulk edits stack on unsaved
        // work instead of discarding it.
        string title = localDraft?.Title ?? product.Title;
        string description = localDraft?.DescriptionHtml ?? product.DescriptionHtml;
        string seoTitle = localDraft?.SeoTitle ?? product.SeoTitle ?? "";
        string seoDescription = localDraft?.SeoDescription ?? product.SeoDescription ?? "";
        var tags = (localDraft?.Tags ?? product.Tags).ToList();
        // Draft prices keyed by variant id. This map is later filtered against live variant
        // prices, so stale entries never reach the new draft.
        var prices = localDraft?.VariantPrices?.ToDictionary(
            price => price.VariantId, price => price.Price, StringComparer.Ordinal) ??
            new Dictionary<string, string>(StringComparer.Ordinal);

        // A template replaces the whole field. Whitespace-only templates are ignored, so the draft
        // or product value is kept.
        if (!string.IsNullOrWhiteSpace(input.TitleTemplate)) title = Expand(input.TitleTemplate, product);
        if (!string.IsNullOrWhiteSpace(input.SeoTitleTemplate)) seoTitle = Expand(input.SeoTitleTemplate, product);
        if (!string.IsNullOrWhiteSpace(input.SeoDescriptionTemplate))
            seoDescription = Expand(input.SeoDescriptionTemplate, product);

        if (!string.IsNullOrWhiteSpace(input.SearchText))
        {
            // Search text without any target field is rejected instead of being silently ignored.
            if (!input.ReplaceTitle && !input.ReplaceDescriptionHtml && !input.ReplaceSeoTitle && !input.ReplaceSeoDescription)
                throw new ArgumentException("Choisissez au moins un champ pour la recherche/remplacement.");
            var comparison = input.SearchCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (input.ReplaceTitle) title = Replace(title, input.SearchText, input.ReplacementText, comparison);
            if (input.ReplaceDescriptionHtml)
                description = Replace(description, input.SearchText, input.ReplacementText, comparison);
            if (input.ReplaceSeoTitle) seoTitle = Replace(seoTitle, input.SearchText, input.ReplacementText, comparison);
            if (input.ReplaceSeoDescription)
                seoDescription = Replace(seoDescription, input.SearchText, input.ReplacementText, comparison);
        }

        // Limits are checked after templates and replacements so they apply to the final text. A
        // template that trims to an empty title fails here.
        if (title.Length is > 255 or < 1)
            throw new ArgumentException("Le titre produit doit contenir entre 1 et 255 caractères.");
        if (seoTitle.Length > 70) throw new ArgumentException("Le titre SEO ne peut pas dépasser 70 caractères.");
        if (seoDescription.Length > 320)
            throw new ArgumentException("La méta-description ne peut pas dépasser 320 caractères.");
        if (!string.IsNullOrWhiteSpace(input.PriceAdjustment) && !string.IsNullOrWhiteSpace(input.PricePercent))
            throw new ArgumentException("Choisissez un ajustement fixe ou un pourcentage, pas les deux.");
        if (!string.IsNullOrWhiteSpace(input.PriceAdjustment) || !string.IsNullOrWhiteSpace(input.PricePercent))
        {
            // Only one of the two inputs can be non-blank at this point, so whichever is filled is
            // parsed. A percent of -100 or lower is rejected because it would bring every price to
            // zero or below.
            if (!TryParseUserDecimal(string.IsNullOrWhiteSpace(input.PriceAdjustment) ? input.PricePercent! : input.PriceAdjustment!,
                out decimal adjustment) || (!string.IsNullOrWhiteSpace(input.PricePercent) && adjustment <= -100m))
                throw new ArgumentException("Saisissez un ajustement de prix valide; la baisse en pourcentage doit rester inférieure à 100 %.");
            // With no currency code, two decimals are used. A currency whose culture data reports
            // zero digits formats prices with pattern "0".
            int digits = string.IsNullOrWhiteSpace(input.CurrencyCode)
                ? 2 : CurrencyDigits.GetOrAdd(input.CurrencyCode, CurrencyFractionDigits);
            foreach (var variant in product.Variants)
            {
                // Every variant's live price must parse with the invariant culture. One unreadable
                // price aborts the whole plan.
                if (!decimal.TryParse(variant.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal current) || current < 0)
                    throw new ArgumentException($"Le prix actuel de la variante « {variant.Title} » est invalide.");
                decimal next = string.IsNullOrWhiteSpace(input.PricePercent)
                    ? current + adjustment
                    : current * (1m + adjustment / 100m);
                // Example: 19.99 with PricePercent "10" gives 21.989, which rounds to 21.99.
                // PriceAdjustment "-5" instead gives 14.99.
                next = decimal.Round(next, digits, MidpointRounding.AwayFromZero);
                if (next < 0 || next > 999_999_999.99m)
                    throw new ArgumentException($"L’ajustement produit un prix non valide pour la variante « {variant.Title} ».");
                string formatted = next.ToString(digits == 0 ? "0" : "0." + new string('0', digits), CultureInfo.InvariantCulture);
                // If rounding leaves the price unchanged, any earlier draft price for that variant
                // is dropped too.
                if (current == next) prices.Remove(variant.Id);
                else prices[variant.Id] = formatted;
            }
        }

        var removeTags = ParseTags(input.TagsToRemove);
        var addTags = ParseTags(input.TagsToAdd);
        // Removals run before additions and ignore case, so a tag listed in both is removed and
        // then added back in the given spelling.
        tags.RemoveAll(existing => removeTags.Contains(existing, StringComparer.OrdinalIgnoreCase));
        foreach (var tag in addTags)
            if (!tags.Contains(tag, StringComparer.OrdinalIgnoreCase)) tags.Add(tag);
        // Shopify's limits are checked on the merged list: at most 250 tags, each at most 255
        // characters.
        if (tags.Count > 250 || tags.Any(tag => tag.Length > 255))
            throw new ArgumentException("Shopify accepte au plus 250 tags de 255 caractères chacun.");

        var changed = new List<string>();
        if (title != (localDraft?.Title ?? product.Title)) changed.Add("titre");
        if (description != (localDraft?.DescriptionHtml ?? product.DescriptionHtml)) changed.Add("description");
        if (seoTitle != (localDraft?.SeoTitle ?? product.SeoTitle ?? "")) changed.Add("titre SEO");
        if (seoDescription != (localDraft?.SeoDescription ?? product.SeoDescription ?? "")) changed.Add("méta-description");
        if (!tags.SequenceEqual(localDraft?.Tags ?? product.Tags, StringComparer.OrdinalIgnoreCase)) changed.Add("tags");
        // Deliberately compare with the variants that are actually loaded from Shopify rather
        // than with the mutable local draft.
        var priceChanges = prices.Where(price =>
            product.Variants.Any(variant => variant.Id == price.Key) &&
            decimal.TryParse(product.Variants.First(variant => variant.Id == price.Key).Price,
                NumberStyles.Number, CultureInfo.InvariantCulture, out var current) &&
            decimal.TryParse(price.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var draft) &&
            current != draft).ToList();
        // Only draft prices for loaded variants whose live price parses and differs count as a
        // change.
        if (priceChanges.Count > 0) changed.Add("prix variantes");

        // Captured before stock and collection checks, so callers can tell whether product fields
        // themselves need saving.
        bool hasProductChanges = changed.Count > 0;
        List<ShopifyInventoryAdjustmentBatch>? inventoryAdjustments = null;
        if (input.StockDelta is { } delta)
        {
            // The cast to long keeps Math.Abs from overflowing on int.MinValue.
            if (delta == 0 || Math.Abs((long)delta) > 1_000_000)
                throw new ArgumentException("L’ajustement de stock doit être un entier non nul compris entre −1 000 000 et 1 000 000.");
            if (!Regex.IsMatch(input.StockLocationId, "^gid://shopify/Location/[0-9]{1,20}$"))
                throw new ArgumentException("Choisissez un emplacement Shopify pour ajuster les stocks.");
            if (product.Variants.Count == 0)
                throw new ArgumentException($"Le produit « {product.Title} » ne possède aucune variante Shopify chargée.");
            var rows = inventoryRows ?? Array.Empty<ShopifyInventoryRow>();
            var drafts = new List<ShopifyInventoryAdjustmentDraft>();
            foreach (var variant in product.Variants)
            {
                // Expects at most one inventory row per variant and location.
                var inventory = rows.SingleOrDefault(item => item.VariantId == variant.Id && item.LocationId == input.StockLocationId);
                // The variant needs a tracked row with a known Available count and an inventory
                // item id. Otherwise the whole stock adjustment is refused.
                if (inventory is not { Tracked: true, Available: { } available } ||
                    string.IsNullOrWhiteSpace(inventory.InventoryItemId))
                    throw new ArgumentException($"Le stock de la variante « {variant.Title} » n’est pas disponible et suivi à l’emplacement sélectionné. Actualisez les stocks ou choisissez un autre emplacement.");
                // Computed in long to avoid int overflow. Example: available 5 with delta -7 gives
                // -2, which is rejected.
                long result = (long)available + delta;
                if (result is < 0 or > int.MaxValue)
                    throw new ArgumentException($"L’ajustement rendrait invalide le stock de la variante « {variant.Title} ».");
                drafts.Add(new ShopifyInventoryAdjustmentDraft(variant.Id, variant.Title, inventory.InventoryItemId,
                    input.StockLocationId, available, delta));
            }
            // Example: 600 variants give batches of 250, 250 and 100, each with a new GUID string
            // as its id.
            inventoryAdjustments = drafts.Chunk(250)
                .Select(batch => new ShopifyInventoryAdjustmentBatch(Guid.NewGuid().ToString(), batch.ToList())).ToList();
            changed.Add("stocks variantes");
        }

        ShopifyBulkCollectionChange? collectionChange = null;
        if (!string.IsNullOrWhiteSpace(input.CollectionId))
        {
            if (!Regex.IsMatch(input.CollectionId, "^gid://shopify/Collection/[0-9]{1,20}$") ||
                string.IsNullOrWhiteSpace(input.CollectionTitle))
                throw new ArgumentException("Choisissez une collection Shopify valide.");
            if (input.CollectionIsSmart)
                throw new ArgumentException("Les collections automatisées Shopify ne peuvent pas être modifiées manuellement.");
            if (currentCollections is null)
                throw new ArgumentException("Actualisez les appartenances aux collections avant de créer l’aperçu.");
            // A change is only recorded when membership would actually flip. Asking to add a
            // product that is already in the collection yields no change.
            bool currentlyIn = currentCollections.Any(collection => collection.Id == input.CollectionId);
            if (currentlyIn != input.AddToCollection)
                collectionChange = new(input.CollectionId, input.CollectionTitle, input.AddToCollection, currentlyIn);
            if (collectionChange is not null) changed.Add(input.AddToCollection ? "ajout à la collection" : "retrait de la collection");
        }

        // All areas, including stock and collection, are empty at this point.
        if (changed.Count == 0) return null;
        bool draftHasPrices = !string.IsNullOrWhiteSpace(input.PriceAdjustment) ||
            !string.IsNullOrWhiteSpace(input.PricePercent);
        // The base timestamp comes from the existing draft when there is one. Without a price
        // operation in this request, the draft's earlier variant prices pass through unchanged.
        var draft = new ShopifyDraft(product.Id, title, description, seoTitle, seoDescription, tags.ToArray(),
            localDraft?.BaseUpdatedAt ?? product.UpdatedAt, DateTimeOffset.UtcNow, localDraft?.VariantSkus, localDraft?.Status ?? product.Status,
            draftHasPrices ? priceChanges.Select(item => new ShopifyVariantPriceDraft(item.Key, item.Value)).ToList()
                : localDraft?.VariantPrices);
        return new(product, draft, string.Join(", ", changed), localDraft, inventoryAdjustments,
            hasProductChanges, currentCollections, collectionChange);
    }

    /// <summary>
    /// Placeholders match case-insensitively and always use the loaded product's title and handle,
    /// not the draft's. Example: "{title} - {sku}" with title "Mug" and first non-blank SKU "MG-1"
    /// gives "Mug - MG-1".
    /// </summary>
    private static string Expand(string template, ShopifyProduct product)
    {
        string sku = product.Variants.Select(v => v.Sku).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
        return template.Replace("{title}", product.Title, StringComparison.OrdinalIgnoreCase)
            .Replace("{handle}", product.Handle, StringComparison.OrdinalIgnoreCase)
            .Replace("{sku}", sku, StringComparison.OrdinalIgnoreCase).Trim();
    }

    /// <summary>
    /// Replaces every occurrence under the given comparison. Example: "Shirt shirt" with "shirt" →
    /// "Tee" ignoring case gives "Tee Tee".
    /// </summary>
    private static string Replace(string value, string search, string replacement, StringComparison comparison)
    {
        // An empty search would never advance the index, so the value is returned as is.
        if (search.Length == 0) return value;
        var result = new System.Text.StringBuilder(value.Length);
        int index = 0;
        while (index < value.Length)
        {
            int found = value.IndexOf(search, index, comparison);
            if (found < 0) { result.Append(value, index, value.Length - index); break; }
            result.Append(value, index, found - index).Append(replacement);
            // Scanning resumes after the match, so replacement text is never searched again.
            // Replacing "a" with "aa" still ends.
            index = found + search.Length;
        }
        return result.ToString();
    }

    /// <summary>
    /// Accepts a comma as the decimal separator, so "12,5" parses as 12.5. Only a leading sign and
    /// a decimal point are allowed, so "1 000" fails.
    /// </summary>
    private static bool TryParseUserDecimal(string value, out decimal result) =>
        decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// Scans specific cultures for a region whose ISO currency matches, returning that culture's
    /// currency digits clamped to 0–3, or 2 if none matches.
    /// </summary>
    private static int CurrencyFractionDigits(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode)) return 2;
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                // RegionInfo can throw ArgumentException for some culture names; those cultures
                // are skipped.
                if (new RegionInfo(culture.Name).ISOCurrencySymbol.Equals(currencyCode, StringComparison.OrdinalIgnoreCase))
                    return Math.Clamp(culture.NumberFormat.CurrencyDecimalDigits, 0, 3);
            }
            catch (ArgumentException) { }
        }
        return 2;
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims entries and drops duplicates ignoring
    /// case. Example: "a, B;b\n" gives ["a", "B"].
    /// </summary>
    private static List<string> ParseTags(string text) => text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(tag => tag.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>
/// Groups the per-product state for one shop at a creation time: each item pairs a product with its
/// draft and any inventory batches.
/// </summary>
public sealed record ShopifyBulkSafetySnapshot(string ShopDomain, DateTimeOffset CreatedAt,
    IReadOnlyList<ShopifyBulkSafetyItem> Products, bool IsManual = false);

public sealed record ShopifyBulkSafetyItem(ShopifyProduct Product, ShopifyDraft Draft,
    List<ShopifyInventoryAdjustmentBatch>? InventoryAdjustments = null);
