/*
 * EF Core context for the app's entities; each DbSet property is a shortcut to Set<T>(), and
 * OnModelCreating adds only indexes on top of the conventional model.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;

namespace MiroRix.Infrastructure.Database;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<Shop> Shops => Set<Shop>();
    public DbSet<ShopConnection> ShopConnections => Set<ShopConnection>();
    public DbSet<Listing> Listings => Set<Listing>();
    public DbSet<ListingImage> ListingImages => Set<ListingImage>();
    public DbSet<ListingTag> ListingTags => Set<ListingTag>();
    public DbSet<ListingInventory> ListingInventories => Set<ListingInventory>();
    public DbSet<ListingVariation> ListingVariations => Set<ListingVariation>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Fee> Fees => Set<Fee>();
    public DbSet<KeywordResearch> KeywordResearches => Set<KeywordResearch>();
    public DbSet<Competitor> Competitors => Set<Competitor>();
    public DbSet<CompetitorListing> CompetitorListings => Set<CompetitorListing>();
    public DbSet<SeoAudit> SeoAudits => Set<SeoAudit>();
    public DbSet<SeoSuggestion> SeoSuggestions => Set<SeoSuggestion>();
    public DbSet<ListingVersion> ListingVersions => Set<ListingVersion>();
    public DbSet<Template> Templates => Set<Template>();
    public DbSet<BulkJob> BulkJobs => Set<BulkJob>();
    public DbSet<SyncEvent> SyncEvents => Set<SyncEvent>();
    public DbSet<SyncState> SyncStates => Set<SyncState>();
    public DbSet<AiUsage> AiUsages => Set<AiUsage>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<License> Licenses => Set<License>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // There is one row per setting key. AppSettingRepository.SetAsync looks a key up before
        // adding it, and this index rejects a second row with the same key at save time.
        modelBuilder.Entity<AppSetting>().HasIndex(s => s.Key).IsUnique();
        // Composite lookup index on listing and tag value. It is not unique, so the schema allows
        // the same value twice on one listing.
        modelBuilder.Entity<ListingTag>().HasIndex(t => new { t.ListingId, t.Value });
        // At most one sync-state row per shop and resource type.
        modelBuilder.Entity<SyncState>().HasIndex(s => new { s.ShopId, s.ResourceType }).IsUnique();

        // Adds a ShopId index to every entity type already in the model whose CLR type derives
        // from SyncedEntity. The string overload is used because the type is only known at
        // runtime.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(SyncedEntity).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType).HasIndex(nameof(SyncedEntity.ShopId));
            }
        }
    }
}
