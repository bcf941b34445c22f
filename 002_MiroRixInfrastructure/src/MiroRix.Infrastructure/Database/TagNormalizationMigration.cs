/*
 * Finds listings with an underscore in any tag, normalizes each listing's whole tag list and saves
 * it through the edit service. Title, description, price, quantity and reference are kept as
 * stored.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Listings;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database;

public static class TagNormalizationMigration
{
    public static async Task<int> RunAsync(AppDbContext db, IListingRepository repository,
        ListingEditService editor)
    {
        var ids = await db.ListingTags
            .Where(t => t.Value.Contains("_")).Select(t => t.ListingId).Distinct().ToListAsync();
        var updated = 0;
        foreach (var id in ids)
        {
            var listing = await repository.GetByIdAsync(id);
            // Tag rows whose listing no longer loads are skipped and not counted.
            if (listing is null) continue;
            var normalized = TagNormalizer.NormalizeMany((await repository.GetTagsAsync(id)).Select(t => t.Value));
            await editor.SaveAsync(id, new ListingUpdateInput(listing.Title, listing.Description, listing.Price,
                listing.Quantity, normalized, listing.ExternalReference), "normalisation-tags", null);
            updated++;
        }
        return updated;
    }
}
