using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace MiroRix.Infrastructure.Social.Database;

/// <summary>
/// Fabrique à la conception — <c>dotnet ef migrations add</c> sans lancer l'hôte.
/// Le chemin est celui du poste du développeur : la base réelle de
/// <see cref="SocialStudioDbContext"/> est résolue au démarrage par l'hôte.
/// </summary>
public sealed class SocialStudioDbContextFactory : IDesignTimeDbContextFactory<SocialStudioDbContext>
{
    public SocialStudioDbContext CreateDbContext(string[] args)
    {
        // Fixed design-time root; args is ignored.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiroRix", "SocialDesignTime");

        var options = new DbContextOptionsBuilder<SocialStudioDbContext>()
            .UseSqlite(SocialDataPaths.ConnectionString(root))
            .Options;
        return new SocialStudioDbContext(options);
    }
}
