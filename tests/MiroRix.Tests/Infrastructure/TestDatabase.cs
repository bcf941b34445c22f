using Microsoft.EntityFrameworkCore;
using MiroRix.Infrastructure.Database;

namespace MiroRix.Tests.Infrastructure;

/// <summary>A new SQLite file, migrated as the program migrates its database at start; deleted afterwards.</summary>
internal sealed class TestDatabase : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"mirorix-test-{Guid.NewGuid():N}.db");

    public TestDatabase()
    {
        using var db = Create();
        db.Database.Migrate();
    }

    public AppDbContext Create() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={_path};Pooling=False").Options);

    public IDbContextFactory<AppDbContext> Factory => new DelegateDbContextFactory(Create);

    public void Dispose() => File.Delete(_path);
}
