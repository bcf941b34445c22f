/*
 * Runs repository work against one of two contexts. Either the factory creates a context for that
 * single call and disposes it right after, or the caller supplies one shared context that is never
 * disposed here.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace MiroRix.Infrastructure.Database;

/// <summary>
/// Hôte commun des repositories (DbContext court par opération via la factory, ou
/// contexte unique conservé pour le mode partagé).
/// </summary>
public sealed class DbContextSource(IDbContextFactory<AppDbContext> factory)
{
    private readonly IDbContextFactory<AppDbContext>? _factory = factory;
    private readonly AppDbContext? _shared;

    /// <summary>
    /// Chains to the primary constructor with a null factory, so in shared mode _factory stays null
    /// and every method must test _shared first.
    /// </summary>
    public DbContextSource(AppDbContext shared) : this((IDbContextFactory<AppDbContext>)null!) => _shared = shared;

    public async Task<T> QueryAsync<T>(Func<AppDbContext, Task<T>> work)
    {
        if (_shared is not null) return await work(_shared);
        await using var db = _factory!.CreateDbContext();
        return await work(db);
    }

    public async Task RunAsync(Func<AppDbContext, Task> work)
    {
        if (_shared is not null) { await work(_shared); return; }
        await using var db = _factory!.CreateDbContext();
        await work(db);
    }

    public void Run(Action<AppDbContext> work)
    {
        if (_shared is not null) { work(_shared); return; }
        using var db = _factory!.CreateDbContext();
        work(db);
    }
}
