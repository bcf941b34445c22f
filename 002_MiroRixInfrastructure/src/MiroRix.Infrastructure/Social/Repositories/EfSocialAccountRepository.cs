/*
 * Reads and writes connected accounts. Each call creates a fresh context from the factory and
 * disposes it afterwards. Listing filters by shop key and sorts by network. Removing an unknown id
 * does nothing.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;
using MiroRix.Infrastructure.Social.Database;

namespace MiroRix.Infrastructure.Social.Repositories;

/// <summary>
/// EF Core persistence for connected publishing accounts. Token material is never stored
/// here — only the account references + scopes.
/// </summary>
public sealed class EfSocialAccountRepository : ISocialAccountRepository
{
    private readonly Func<SocialStudioDbContext> _contextFactory;

    public EfSocialAccountRepository(Func<SocialStudioDbContext> contextFactory) => _contextFactory = contextFactory;

    public async Task<IReadOnlyList<SocialAccount>> ListAsync(string shopKey, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        // Sorting by Network gives a stable order for one shop's accounts in listings.
        return await db.Accounts.Where(a => a.ShopKey == shopKey).OrderBy(a => a.Network).ToListAsync(ct);
    }

    public async Task<SocialAccount?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        return await db.Accounts.FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    public async Task UpsertAsync(SocialAccount account, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        // The existence check decides between Update, which marks the whole detached entity as
        // modified, and Add, which inserts it. The check and the save are separate round trips to
        // the database.
        var exists = await db.Accounts.AnyAsync(a => a.Id == account.Id, ct);
        if (exists)
            db.Accounts.Update(account);
        else
            db.Accounts.Add(account);
        await db.SaveChangesAsync(ct);
    }

    public async Task RemoveAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = _contextFactory();
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        // A missing account is a no-op, so removing the same id twice does not throw here.
        if (account is not null)
        {
            db.Accounts.Remove(account);
            await db.SaveChangesAsync(ct);
        }
    }
}
