using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MiroRix.Infrastructure.Database;

/// <summary>Utilisé par les commandes dotnet-ef (outil de migration), jamais par l'app.</summary>
public class AppDbContextFactory : IDesignTimeDbContextFactory<AppDbContext>
{
    /// <summary>
    /// This uses the same SQLite path as the app, so migrations target the local database file.
    /// Reading the connection string also creates the data directory.
    /// </summary>
    public AppDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite(LocalDataPaths.ConnectionString)
            .Options;
        return new AppDbContext(options);
    }
}
