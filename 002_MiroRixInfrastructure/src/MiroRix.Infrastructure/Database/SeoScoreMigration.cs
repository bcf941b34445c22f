/*
 * Rescores every stored listing once and skips the whole run when the settings already hold the
 * current scoring-version marker.
 */
using MiroRix.Application.Listings;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database;

public static class SeoScoreMigration
{
    public static async Task<int> RunAsync(IListingRepository repository, IAppSettingRepository settings,
        ListingEditService editor)
    {
        if (await settings.GetAsync("seo_scoring_version") == "2026-11-v11-media") return 0;
        var updated = 0;
        foreach (var listing in await repository.GetAllStoredAsync())
        {
            await editor.RescoreAsync(listing.Id, null);
            updated++;
        }
        // The marker is written only after every listing succeeds, so a failure midway leaves it
        // unset and the next run rescores everything again.
        await settings.SetAsync("seo_scoring_version", "2026-11-v11-media");
        return updated;
    }
}
