/*
 * Stores and reads listing version records; both read methods return the highest Id first.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class ListingVersionRepository : IListingVersionRepository
{
    private readonly DbContextSource _db;

    public ListingVersionRepository(IDbContextFactory<AppDbContext> dbFactory) => _db = new(dbFactory);

    /// <summary>Variante pour les tests : une seule instance EF Core maîtrisée par l'appelant.</summary>
    public ListingVersionRepository(AppDbContext db) => _db = new(db);

    public Task AddAsync(ListingVersion version) => _db.RunAsync(async db =>
    {
        db.ListingVersions.Add(version);
        await db.SaveChangesAsync();
    });

    /// <summary>
    /// All versions are added and saved in one SaveChangesAsync call; an empty sequence saves
    /// nothing.
    /// </summary>
    public Task AddRangeAsync(IEnumerable<ListingVersion> versions) => _db.RunAsync(async db =>
    {
        db.ListingVersions.AddRange(versions);
        await db.SaveChangesAsync();
    });

    /// <summary>
    /// Takes the highest Ids across all listings, with count bounding the result, e.g. 5 returns at
    /// most five rows; unlike the customer and order reads, these queries omit AsNoTracking.
    /// </summary>
    public Task<List<ListingVersion>> GetRecentAsync(int count) =>
        _db.QueryAsync(db => db.ListingVersions.OrderByDescending(v => v.Id).Take(count).ToListAsync());

    /// <summary>
    /// Returns every version of one listing, newest Id first; an unknown listing yields an empty
    /// list.
    /// </summary>
    public Task<List<ListingVersion>> GetForListingAsync(int listingId) =>
        _db.QueryAsync(db => db.ListingVersions
            .Where(v => v.ListingId == listingId)
            .OrderByDescending(v => v.Id)
            .ToListAsync());
}
