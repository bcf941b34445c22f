using Microsoft.EntityFrameworkCore;

namespace MiroRix.Infrastructure.Database;

/// <summary>Fabrique de contextes reposant sur un délégué de création.</summary>
public sealed class DelegateDbContextFactory(Func<AppDbContext> create) : IDbContextFactory<AppDbContext>
{
    /// <summary>
    /// Every call invokes the delegate, and the caller owns and disposes the returned context.
    /// </summary>
    public AppDbContext CreateDbContext() => create();
}
