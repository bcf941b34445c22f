/*
 * Applies one parameterised edit to a list of listings, either as a dry-run preview or as a real
 * write. The edit is a tag add or remove, a title prefix, suffix or replace, or a percentage or
 * fixed price change. PreviewAsync and ApplyAsync both load each listing and its tag values, then
 * pass them to the pure ComputeChange, which returns a field label plus before and after values as
 * strings. Missing and unchanged listings are skipped. ApplyAsync turns the string result back
 * into a title, price or tag list, writes it with change source "bulk-editor", then rescores the
 * listing.
 */
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Application.Listings;

/// <summary>
/// Action du bulk editor.
/// </summary>
public enum BulkActionType
{
    AddTag,
    RemoveTag,
    PrefixTitle,
    SuffixTitle,
    ReplaceInTitle,
    PriceChangePercent,
    PriceChangeFixed
}

/// <summary>
/// Action paramétrable (type + params).
/// </summary>
public record BulkAction(
    BulkActionType Type,
    string? TextValue = null,
    string? TextValue2 = null,
    decimal? NumberValue = null);

/// <summary>
/// Un changement détecté (preview).
/// </summary>
public record BulkEditPreviewItem(
    int ListingId,
    string Title,
    string FieldAffected,
    string CurrentValue,
    string NewValue);

/// <summary>
/// Bulk editor multi-fiches — Preview + Apply.
/// </summary>
public class BulkEditService
{
    private readonly IListingRepository _listingRepository;
    /// <summary>
    /// Optional, and used only when ApplyAsync builds a ListingEditService to rescore.
    /// </summary>
    private readonly IAppSettingRepository? _settings;

    public BulkEditService(IListingRepository listingRepository, IAppSettingRepository? settings = null)
    {
        _listingRepository = listingRepository;
        _settings = settings;
    }

    /// <summary>
    /// Génère le preview des changements proposés par l'action.
    /// </summary>
    public async Task<List<BulkEditPreviewItem>> PreviewAsync(IReadOnlyList<int> listingIds, BulkAction action)
    {
        var preview = new List<BulkEditPreviewItem>();

        foreach (var id in listingIds)
        {
            var listing = await _listingRepository.GetByIdAsync(id);
            // Ids with no listing are dropped silently, so the preview can hold fewer items than
            // ids given.
            if (listing is null) continue;

            var tags = (await _listingRepository.GetTagsAsync(id)).Select(t => t.Value).ToList();

            var (field, current, newVal) = ComputeChange(listing.Title, listing.Price, tags, action);
            // Before and after are compared as strings, so an action with no effect yields no
            // item, such as a tag already present, a title already prefixed or a 0% change.
            if (current != newVal)
            {
                preview.Add(new BulkEditPreviewItem(id, listing.Title, field, current, newVal));
            }
        }

        return preview;
    }

    /// <summary>
    /// Applique les changements (écrit en base).
    /// </summary>
    public async Task<int> ApplyAsync(IReadOnlyList<int> listingIds, BulkAction action)
    {
        int applied = 0;
        foreach (var id in listingIds)
        {
            var listing = await _listingRepository.GetByIdAsync(id);
            if (listing is null) continue;

            var tags = (await _listingRepository.GetTagsAsync(id)).Select(t => t.Value).ToList();
            var (field, current, newVal) = ComputeChange(listing.Title, listing.Price, tags, action);

            // Uses the same filter as the preview, so the count covers only listings actually
            // written.
            if (current == newVal) continue;

            // The field label picks which single value comes from newVal; the other two keep the
            // listing's current values.
            var newTitle = field == "Titre" ? newVal : listing.Title;
            // Prices come back from ComputeChange as invariant "0.00" text such as "12.50", so
            // parsing with the invariant culture reads them back exactly.
            var newPrice = field == "Prix"
                ? decimal.Parse(newVal, System.Globalization.CultureInfo.InvariantCulture)
                : listing.Price;
            // The tag list was joined with ", " in ComputeChange; splitting on the comma and
            // trimming restores the individual values.
            var newTags = field == "Tags"
                ? newVal.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : tags;

            await _listingRepository.UpdateAsync(id,
                new ListingUpdateInput(newTitle, listing.Description, newPrice, listing.Quantity, newTags, listing.ExternalReference),
                changeSource: "bulk-editor");

            // Réévaluer le score
            var editService = new ListingEditService(_listingRepository, _settings!);
            // Runs after the update so the score is computed from the values just written.
            await editService.RescoreAsync(id);

            applied++;
        }

        return applied;
    }

    /// <summary>
    /// Does not touch the repository. The labels "Tags", "Titre" and "Prix" must match the
    /// comparisons in ApplyAsync.
    /// </summary>
    private static (string field, string current, string newValue) ComputeChange(
        string title, decimal price, List<string> tags, BulkAction action)
    {
        switch (action.Type)
        {
            case BulkActionType.AddTag:
            {
                var newTag = TagNormalizer.Normalize(action.TextValue ?? "");
                var newTags = tags;
                // Adds the tag only if it normalises to a non-empty value, is not already present
                // (ignoring case) and the listing has fewer than 13 tags. Otherwise newTags stays
                // the same list and no change is reported.
                if (!string.IsNullOrEmpty(newTag) && !tags.Contains(newTag, StringComparer.OrdinalIgnoreCase) && tags.Count < 13)
                {
                    newTags = [.. tags, newTag];
                }
                return ("Tags", string.Join(", ", tags), string.Join(", ", newTags));
            }
            case BulkActionType.RemoveTag:
            {
                var tagToRemove = TagNormalizer.Normalize(action.TextValue ?? "");
                // Removes every case-insensitive match. If nothing matches, both joined strings
                // are equal.
                var newTags = tags.Where(t => !t.Equals(tagToRemove, StringComparison.OrdinalIgnoreCase)).ToList();
                return ("Tags", string.Join(", ", tags), string.Join(", ", newTags));
            }
            case BulkActionType.PrefixTitle:
            {
                var prefix = action.TextValue ?? "";
                // Skipping titles that already start with the prefix means running the action
                // twice does not double it.
                var newTitle = title.StartsWith(prefix) ? title : prefix + title;
                return ("Titre", title, newTitle);
            }
            case BulkActionType.SuffixTitle:
            {
                var suffix = action.TextValue ?? "";
                var newTitle = title.EndsWith(suffix) ? title : title + suffix;
                return ("Titre", title, newTitle);
            }
            case BulkActionType.ReplaceInTitle:
            {
                var find = action.TextValue ?? "";
                var replace = action.TextValue2 ?? "";
                // An empty search text leaves the title as is, since string.Replace throws on an
                // empty oldValue. Otherwise every occurrence is replaced.
                var newTitle = find.Length == 0 ? title : title.Replace(find, replace);
                return ("Titre", title, newTitle);
            }
            case BulkActionType.PriceChangePercent:
            {
                var percent = action.NumberValue ?? 0;
                var factor = 1 + (percent / 100m);
                // For example, 20.00 at -15% gives a factor of 0.85 and a price of 17.00, and 9.99
                // at +10% gives 10.989, rounded to 10.99. There is no floor at zero here, unlike
                // the fixed change.
                var newPrice = Math.Round(price * factor, 2);
                return ("Prix", price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    newPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            case BulkActionType.PriceChangeFixed:
            {
                var delta = action.NumberValue ?? 0;
                // Clamped at zero, so 5.00 with a delta of -8 becomes 0.00.
                var newPrice = Math.Round(Math.Max(0, price + delta), 2);
                return ("Prix", price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    newPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            }
            default:
                // Equal empty strings make both callers treat an unknown type as no change.
                return ("", "", "");
        }
    }
}
