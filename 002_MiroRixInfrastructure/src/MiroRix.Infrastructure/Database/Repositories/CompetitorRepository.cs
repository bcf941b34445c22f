/*
 * Reads and writes competitor shops and their listings for a shop through Entity Framework Core,
 * with every call routed through a DbContextSource built from either a context factory or a single
 * context. Reads are untracked queries. The upsert finds a competitor by Etsy shop id when one is
 * given, else by name, then overwrites its fields and saves. Replacing listings deletes a
 * competitor's rows and inserts the new set in one save.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class CompetitorRepository : ICompetitorRepository
{
    private readonly DbContextSource _db;

    public CompetitorRepository(IDbContextFactory<AppDbContext> dbFactory)
    {
        _db = new DbContextSource(dbFactory);
    }

    public CompetitorRepository(AppDbContext db)
    {
        _db = new DbContextSource(db);
    }

    public Task<List<Competitor>> GetAllAsync(int shopId) =>
        _db.QueryAsync(db => db.Competitors.AsNoTracking()
            .Where(c => c.ShopId == shopId)
            .OrderByDescending(c => c.PublicListingsCount)
            .ToListAsync());

    public Task<List<CompetitorListing>> GetListingsAsync(int competitorId) =>
        _db.QueryAsync(db => db.CompetitorListings.AsNoTracking()
            .Where(l => l.CompetitorId == competitorId)
            .ToListAsync());

    public Task<Competitor> UpsertAsync(int shopId, string competitorShopName,
        long? etsyCompetitorShopId, int? publicListingsCount) =>
        _db.QueryAsync(async db =>
        {
            Competitor? competitor;
            // When an Etsy id is given, the name is ignored for matching, so a renamed shop with
            // the same id updates its existing row instead of adding a second one.
            if (etsyCompetitorShopId.HasValue)
                competitor = await db.Competitors.FirstOrDefaultAsync(
                    c => c.ShopId == shopId && c.EtsyCompetitorShopId == etsyCompetitorShopId);
            else
                competitor = await db.Competitors.FirstOrDefaultAsync(
                    c => c.ShopId == shopId && c.CompetitorShopName == competitorShopName);

            if (competitor is null)
            {
                competitor = new Competitor { ShopId = shopId };
                db.Competitors.Add(competitor);
            }

            // Every field is written on both new and found rows, so passing a null id or count
            // clears a previously stored value.
            competitor.CompetitorShopName = competitorShopName;
            competitor.EtsyCompetitorShopId = etsyCompetitorShopId;
            competitor.PublicListingsCount = publicListingsCount;
            competitor.UpdatedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
            return competitor;
        });

    public Task ReplaceListingsAsync(int competitorId,
        IEnumerable<(long EtsyListingId, string? Title, decimal? Price, string? Url)> listings) =>
        _db.RunAsync(async db =>
        {
            // The removal is only queued until SaveChangesAsync, so deletes and inserts are saved
            // together; an empty sequence leaves the competitor with no listings.
            db.CompetitorListings.RemoveRange(db.CompetitorListings.Where(l => l.CompetitorId == competitorId));
            foreach (var (id, title, price, url) in listings)
            {
                db.CompetitorListings.Add(new CompetitorListing
                {
                    CompetitorId = competitorId,
                    EtsyListingId = id,
                    Title = title,
                    Price = price,
                    Url = url,
                });
            }
            await db.SaveChangesAsync();
        });
}
