using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Database;

/// <summary>
/// Contexte du module social, sans couplage avec le schéma editor.
/// </summary>
public sealed class SocialStudioDbContext : DbContext
{
    /// <summary>Pas de filtre <c>HasQueryFilter</c>.</summary>
    public DbSet<SocialAccount> Accounts => Set<SocialAccount>();
    public DbSet<SocialMediaAsset> MediaAssets => Set<SocialMediaAsset>();
    public DbSet<SocialPublication> Publications => Set<SocialPublication>();
    public DbSet<SocialPublicationTarget> Targets => Set<SocialPublicationTarget>();
    public DbSet<SocialTargetMedia> TargetMedia => Set<SocialTargetMedia>();
    public DbSet<SocialPublishAttempt> Attempts => Set<SocialPublishAttempt>();
    public DbSet<SocialScheduleJob> ScheduleJobs => Set<SocialScheduleJob>();

    public SocialStudioDbContext(DbContextOptions<SocialStudioDbContext> options)
        : base(options)
    {
    }

    // SQLite ne sait ni comparer ni trier des DateTimeOffset : stockés en entier, ils le peuvent
    // (échéances des jobs, baux).
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
        => b.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Verrou optimiste sur chaque entité : RowVersion est un jeton de concurrence,
        // incrémenté à chaque mise à jour d'une SocialEntity.
        foreach (var entity in b.Model.GetEntityTypes())
        {
            b.Entity(entity.ClrType).Property<int>("RowVersion").IsConcurrencyToken();
        }

        b.Entity<SocialAccount>(e =>
        {
            e.HasKey(static x => x.Id);
            // Un compte social reste à portée de la boutique qui l'a connecté.
            e.HasIndex(static x => new { x.ShopKey, x.Network, x.ProviderAccountId }).IsUnique();
            e.HasIndex(static x => x.ShopKey);
        });

        b.Entity<SocialMediaAsset>(e =>
        {
            e.HasKey(static x => x.Id);
            // Not unique, so two assets with the same owner and hash can coexist.
            e.HasIndex(static x => new { x.OwnerKey, x.Hash });
        });

        b.Entity<SocialPublication>(e =>
        {
            e.HasKey(static x => x.Id);
            e.HasIndex(static x => x.ShopKey);
            e.HasIndex(static x => x.ProductId);
            e.Property(static x => x.ProductPrice).HasColumnType("TEXT");
            // Deleting a publication removes its targets, and through them their media links and
            // attempts. The assets stay, because of the Restrict rule below.
            e.HasMany(static x => x.Targets).WithOne(static x => x.Publication!)
                .HasForeignKey(static x => x.PublicationId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<SocialPublicationTarget>(e =>
        {
            e.HasKey(static x => x.Id);
            e.HasIndex(static x => x.PublicationId);
            e.HasIndex(static x => x.State);
            e.HasIndex(static x => x.ScheduledAtUtc);
            e.HasIndex(static x => x.AccountId);
            e.HasMany(static x => x.Media).WithOne()
                .HasForeignKey(static x => x.TargetId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(static x => x.Attempts).WithOne()
                .HasForeignKey(static x => x.TargetId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<SocialTargetMedia>(e =>
        {
            e.HasKey(static x => x.Id);
            e.HasIndex(static x => x.TargetId);
            // Restrict : supprimer un actif encore référencé est une erreur.
            e.HasOne(static x => x.Asset).WithMany()
                .HasForeignKey(static x => x.AssetId).OnDelete(DeleteBehavior.Restrict);
        });

        b.Entity<SocialPublishAttempt>(e =>
        {
            e.HasKey(static x => x.Id);
            e.HasIndex(static x => x.TargetId);
            e.HasIndex(static x => x.CorrelationId);
        });

        b.Entity<SocialScheduleJob>(e =>
        {
            e.HasKey(static x => x.Id);
            // At most one job per target version. Saving a second job for the same pair fails on
            // this index.
            e.HasIndex(static x => new { x.TargetId, x.TargetVersion }).IsUnique();
            e.HasIndex(static x => x.DueAtUtc);
            e.HasIndex(static x => x.State);
        });
    }

    // Les horodatages de base sont posés ici, pas par l'agrégat, pour qu'une
    // entité ne dépende pas d'une horloge au moment de sa construction en mémoire.
    public override int SaveChanges()
    {
        // Runs before the base save so the new token and timestamps go out in the same statement.
        BumpConcurrencyTokens();
        return base.SaveChanges();
    }

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        BumpConcurrencyTokens();
        return base.SaveChangesAsync(cancellationToken);
    }

    private void BumpConcurrencyTokens()
    {
        foreach (var entry in ChangeTracker.Entries<SocialEntity>())
        {
            // Only SocialEntity entries get timestamps or increments here. Deleted and unchanged
            // entries are left as they are.
            if (entry.State == EntityState.Added)
            {
                // A CreatedAt that was already set is kept. Only the default value is replaced.
                entry.Entity.CreatedAt = entry.Entity.CreatedAt == default
                    ? DateTimeOffset.UtcNow : entry.Entity.CreatedAt;
                // UtcNow is read separately here, so UpdatedAt can differ from CreatedAt by a few
                // ticks.
                entry.Entity.UpdatedAt = DateTimeOffset.UtcNow;
            }
            else if (entry.State == EntityState.Modified)
            {
                // The WHERE clause uses the original value, so a row that another context has
                // already bumped makes this save throw a concurrency exception.
                entry.Entity.RowVersion++;
                entry.Entity.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }
    }
}
