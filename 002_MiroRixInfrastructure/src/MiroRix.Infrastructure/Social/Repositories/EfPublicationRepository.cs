/*
 * Each method opens a fresh context from the factory and disposes it, so the publications it
 * returns are detached. Reads go through Whole, which loads targets with their media and assets,
 * plus their attempts. UpdateAsync reattaches an edited graph and sets each node's state.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;
using MiroRix.Infrastructure.Social.Database;

namespace MiroRix.Infrastructure.Social.Repositories;

/// <summary>
/// EF Core persistence for publications, loaded whole: targets, their media (with the asset) and
/// their publish attempts.
/// </summary>
public sealed class EfPublicationRepository : IPublicationRepository
{
    private readonly Func<SocialStudioDbContext> _contextFactory;

    public EfPublicationRepository(Func<SocialStudioDbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Split queries issue separate SQL per included collection, which avoids the row
    /// multiplication of joining media and attempts together.
    /// </summary>
    private static IQueryable<SocialPublication> Whole(SocialStudioDbContext db) => db.Publications
        .Include(p => p.Targets).ThenInclude(t => t.Media).ThenInclude(m => m.Asset)
        .Include(p => p.Targets).ThenInclude(t => t.Attempts)
        .AsSplitQuery();

    /// <summary>
    /// FirstAsync throws when no publication has the id.
    /// </summary>
    public async Task<SocialPublication> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        return await Whole(db).FirstAsync(p => p.Id == id, ct);
    }

    public async Task<SocialPublication> GetByTargetAsync(Guid targetId, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        // Finds the publication that owns the given target.
        return await Whole(db).FirstAsync(p => p.Targets.Any(t => t.Id == targetId), ct);
    }

    public async Task AddAsync(SocialPublication publication, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        db.Publications.Add(publication);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(SocialPublication publication, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        // Ids are set on construction, so a new entity of the graph (an attempt) is told apart
        // by its absence from the database.
        db.ChangeTracker.TrackGraph(publication, node => node.Entry.State =
            node.Entry.GetDatabaseValues() is null ? EntityState.Added : EntityState.Modified);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<SocialPublication>> ListByShopAsync(string shopKey, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        // Newest publications come first.
        return await Whole(db).Where(p => p.ShopKey == shopKey).OrderByDescending(p => p.CreatedAt).ToListAsync(ct);
    }
}
