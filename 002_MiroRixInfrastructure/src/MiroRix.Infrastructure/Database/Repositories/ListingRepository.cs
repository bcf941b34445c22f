/*
 * Reads and writes listings, their tags, images, variations, change history and SEO audits, plus
 * the shops that own them, through Entity Framework Core. Each public method hands a lambda to the
 * shared _db wrapper: methods that return a value use QueryAsync, the others RunAsync, and each
 * lambda does its own loads, edits and SaveChangesAsync. Shop activity filters the main list and
 * the counts, while the shop with EtsyShopId 0 holds CSV-imported listings apart from connected
 * ones. Where child rows need a new parent's Id, the parent is saved first.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Listings;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class ListingRepository : IListingRepository
{
    /// <summary>
    /// Wraps either a context factory or one supplied context; no method touches AppDbContext
    /// except through its QueryAsync or RunAsync.
    /// </summary>
    private readonly DbContextSource _db;

    /// <summary>
    /// Both constructors wrap their argument in DbContextSource, and the rest of the class only
    /// sees that wrapper.
    /// </summary>
    public ListingRepository(IDbContextFactory<AppDbContext> dbFactory) => _db = new(dbFactory);
    public ListingRepository(AppDbContext db) => _db = new(db);

    /// <summary>
    /// Annonces de la boutique active.
    /// Les annonces d'une autre boutique restent en base mais sont masquees.
    /// </summary>
    private static IQueryable<Listing> ActiveListings(AppDbContext db) =>
        db.Listings.Where(l => db.Shops.Any(s => s.Id == l.ShopId && s.IsActive));

    /// <summary>
    /// Newest first by Id, limited to listings whose shop is active.
    /// </summary>
    public Task<List<Listing>> GetAllAsync() => _db.QueryAsync(db =>
        ActiveListings(db)
            .AsNoTracking()
            .OrderByDescending(l => l.Id)
            .ToListAsync());

    /// <summary>
    /// Same ordering as GetAllAsync but without the active-shop filter, so listings of inactive
    /// shops are included.
    /// </summary>
    public Task<List<Listing>> GetAllStoredAsync() => _db.QueryAsync(db =>
        db.Listings
            .AsNoTracking()
            .OrderByDescending(l => l.Id)
            .ToListAsync());

    /// <summary>
    /// No shop filter here, so a listing of an inactive shop is still found; returns null when the
    /// Id does not exist.
    /// </summary>
    public Task<Listing?> GetByIdAsync(int id) => _db.QueryAsync(db =>
        db.Listings.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id));

    public Task<List<ListingTag>> GetTagsAsync(int listingId) => _db.QueryAsync(db =>
        db.ListingTags.AsNoTracking().Where(t => t.ListingId == listingId).ToListAsync());

    public Task<List<ListingImage>> GetImagesAsync(int listingId) => _db.QueryAsync(db =>
        db.ListingImages.AsNoTracking()
            .Where(i => i.ListingId == listingId)
            .OrderBy(i => i.Rank)
            .ToListAsync());

    /// <summary>
    /// Images des annonces demandees, triees par annonce puis rang.
    /// </summary>
    public Task<List<ListingImage>> GetImagesForListingsAsync(IReadOnlyCollection<int> listingIds)
        => _db.QueryAsync(async db =>
        {
            // Every image row is loaded, then filtered in memory against a HashSet of the
            // requested Ids; an empty listingIds yields an empty list, and duplicate Ids have no
            // extra effect.
            var all = await db.ListingImages.AsNoTracking().ToListAsync();
            var wanted = new HashSet<int>(listingIds);
            return all.Where(i => wanted.Contains(i.ListingId))
                      .OrderBy(i => i.ListingId).ThenBy(i => i.Rank)
                      .ToList();
        });

    /// <summary>
    /// Retire une image et renumerote les rangs restants (0..n-1) pour que le reordonnancement
    /// par glisser-deposer reste simple.
    /// </summary>
    public Task DeleteImageAsync(int listingId, int imageId) => _db.RunAsync(async db =>
    {
        // Matching on both listingId and imageId means an image of another listing is never
        // removed; a missing image is a silent no-op, and SingleOrDefaultAsync throws if more than
        // one row matches.
        var image = await db.ListingImages
            .SingleOrDefaultAsync(i => i.ListingId == listingId && i.Id == imageId);
        if (image is null) return;

        db.ListingImages.Remove(image);

        // The removed image is excluded by Id because its removal is not saved yet. Example: ranks
        // 0, 1, 2, 3 with rank 1 deleted leave 0, 2, 3, renumbered to 0, 1, 2.
        var rest = await db.ListingImages.Where(i => i.ListingId == listingId && i.Id != imageId)
            .OrderBy(i => i.Rank).ToListAsync();
        for (int i = 0; i < rest.Count; i++) rest[i].Rank = i;

        // One save applies the removal and the new ranks together.
        await db.SaveChangesAsync();
    });

    public Task<List<ListingVariation>> GetVariationsAsync(int listingId) => _db.QueryAsync(db =>
        db.ListingVariations.AsNoTracking().Where(v => v.ListingId == listingId).ToListAsync());

    public Task<int> CountAsync() => _db.QueryAsync(db => ActiveListings(db).CountAsync());

    /// <summary>
    /// Anything not Synced counts as pending, including PendingUpload and LocalModified.
    /// </summary>
    public Task<int> CountPendingSyncAsync() => _db.QueryAsync(db =>
        ActiveListings(db).CountAsync(l => l.SyncStatus != SyncStatus.Synced));

    public Task<Shop> GetOrCreateDefaultShopAsync() => _db.QueryAsync(async db =>
    {
        // Boutique "fictive" utilisee pour l'import CSV (EtsyShopId = 0).
        var shop = await db.Shops.FirstOrDefaultAsync(s => s.EtsyShopId == 0);
        if (shop is not null) return shop;

        // Created on first call and reused afterwards; saved at once so the returned shop carries
        // its generated Id.
        shop = new Shop { EtsyShopId = 0, ShopName = "Ma boutique (import CSV)", Currency = "EUR" };
        db.Shops.Add(shop);
        await db.SaveChangesAsync();
        return shop;
    });

    /// <summary>
    /// If several shops are active, one of them is returned with no ordering given; null when none
    /// is active.
    /// </summary>
    public Task<Shop?> GetActiveShopAsync() => _db.QueryAsync(db =>
        db.Shops.AsNoTracking().FirstOrDefaultAsync(s => s.IsActive));

    public Task<Shop?> GetShopByEtsyIdAsync(long etsyShopId) => _db.QueryAsync(db =>
        db.Shops.AsNoTracking().FirstOrDefaultAsync(s => s.EtsyShopId == etsyShopId));

    /// <summary>
    /// Connected selects listings of any shop with a nonzero Etsy shop id, otherwise those of the
    /// CSV shop; shop activity is not checked here, unlike ActiveListings.
    /// </summary>
    public Task<List<Listing>> GetByCatalogAsync(ListingCatalog catalog) => _db.QueryAsync(db => db.Listings
        .Where(l => db.Shops.Any(s => s.Id == l.ShopId &&
                                      (catalog == ListingCatalog.Connected ? s.EtsyShopId != 0 : s.EtsyShopId == 0)))
        .AsNoTracking()
        .OrderByDescending(l => l.Id)
        .ToListAsync());

    /// <summary>
    /// Supprime le catalogue CSV : annonces de la boutique fictive (EtsyShopId = 0)
    /// et leurs enregistrements lies. Sans effet si elle n'a jamais ete importee.
    /// </summary>
    public Task<int> DeleteCsvCatalogAsync() => _db.QueryAsync(async db =>
    {
        // Zero is returned both when the CSV shop does not exist and when it has no listings; the
        // shop row itself is kept.
        var csvShop = await db.Shops.FirstOrDefaultAsync(s => s.EtsyShopId == 0);
        if (csvShop is null) return 0;

        var listingIds = await db.Listings
            .Where(l => l.ShopId == csvShop.Id).Select(l => l.Id).ToListAsync();
        if (listingIds.Count == 0) return 0;

        // Each RemoveRange filters on the collected Id list, which EF Core translates to an IN
        // clause; all deletions are applied by the single save below.
        db.ListingTags.RemoveRange(db.ListingTags.Where(t => listingIds.Contains(t.ListingId)));
        db.ListingImages.RemoveRange(db.ListingImages.Where(i => listingIds.Contains(i.ListingId)));
        db.ListingVariations.RemoveRange(db.ListingVariations.Where(v => listingIds.Contains(v.ListingId)));
        db.ListingVersions.RemoveRange(db.ListingVersions.Where(v => listingIds.Contains(v.ListingId)));
        db.SeoAudits.RemoveRange(db.SeoAudits.Where(a => listingIds.Contains(a.ListingId)));
        db.Listings.RemoveRange(db.Listings.Where(l => listingIds.Contains(l.Id)));

        await db.SaveChangesAsync();
        // Counts listings only, not the related rows removed with them.
        return listingIds.Count;
    });

    public Task<int> ImportAsync(Shop shop, IEnumerable<ListingImportItem> items) => _db.QueryAsync(async db =>
    {
        int count = 0;
        foreach (var item in items)
        {
            item.Listing.ShopId = shop.Id;
            // Each item is attached to the given shop and marked PendingUpload, whatever status it
            // arrived with.
            item.Listing.SyncStatus = SyncStatus.PendingUpload;
            db.Listings.Add(item.Listing);
            // Saved per item so item.Listing.Id is generated before tags, images and variations
            // reference it; those children are written by the next item's save or by the final
            // one.
            await db.SaveChangesAsync();

            foreach (var tag in TagNormalizer.NormalizeMany(item.Tags))
                db.ListingTags.Add(new ListingTag { ListingId = item.Listing.Id, Value = tag });

            // Rank follows the position in ImageUrls, and blank URLs are skipped without
            // renumbering: ["a", "", "c"] gives two images with ranks 0 and 2.
            for (int i = 0; i < item.ImageUrls.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(item.ImageUrls[i])) continue;
                db.ListingImages.Add(new ListingImage
                {
                    ListingId = item.Listing.Id,
                    ShopId = shop.Id,
                    Url = item.ImageUrls[i],
                    Rank = i,
                    SyncStatus = SyncStatus.PendingUpload,
                });
            }

            foreach (var (prop, value) in item.Variations)
                db.ListingVariations.Add(new ListingVariation
                {
                    ListingId = item.Listing.Id,
                    PropertyName = prop,
                    ValueName = value,
                });

            // Counts items processed, not tags, images or variations.
            count++;
        }

        await db.SaveChangesAsync();
        return count;
    });

    public Task UpdateAsync(int listingId, ListingUpdateInput input, string changeSource) => _db.RunAsync(async db =>
    {
        // Throws InvalidOperationException when the listing does not exist, before anything is
        // changed.
        var listing = await db.Listings.FirstOrDefaultAsync(l => l.Id == listingId)
            ?? throw new InvalidOperationException($"Listing {listingId} introuvable");

        var versions = new List<ListingVersion>();

        // Adds one version row per field whose text form changed; equal strings add nothing, so an
        // unchanged save leaves no history.
        void TrackField(string field, string oldValue, string newValue)
        {
            if (oldValue == newValue) return;
            versions.Add(new ListingVersion
            {
                ListingId = listingId,
                FieldName = field,
                OldValue = oldValue,
                NewValue = newValue,
                ChangeSource = changeSource,
            });
        }

        TrackField("Titre", listing.Title, input.Title);
        TrackField("Description", listing.Description, input.Description);
        // Prices compare as invariant two-decimal strings, so 12.5 and 12.50 both give "12.50" and
        // count as unchanged whatever the machine culture.
        TrackField("Prix", listing.Price.ToString("0.00", CultureInfo.InvariantCulture),
            input.Price.ToString("0.00", CultureInfo.InvariantCulture));
        TrackField("Stock", listing.Quantity.ToString(), input.Quantity.ToString());
        TrackField("Référence", listing.ExternalReference, input.Sku);
        // A null Materials in the input means keep the stored value: no version is tracked and the
        // assignment below leaves it as is; a stored null compares as an empty string.
        if (input.Materials is not null) TrackField("Matériaux", listing.Materials ?? "", input.Materials);

        listing.Title = input.Title;
        listing.Description = input.Description;
        listing.Price = input.Price;
        listing.Quantity = input.Quantity;
        listing.ExternalReference = input.Sku;
        listing.Materials = input.Materials ?? listing.Materials;
        // Timestamp and LocalModified status are set even when no field changed.
        listing.UpdatedAt = DateTimeOffset.UtcNow;
        listing.SyncStatus = SyncStatus.LocalModified;

        var existingTags = await db.ListingTags.Where(t => t.ListingId == listingId).ToListAsync();
        // Both tag lists are sorted before comparing, so a reordering alone is not a change; the
        // history stores the old and new lists as comma-joined text.
        var oldTags = existingTags.Select(t => t.Value).OrderBy(v => v).ToList();
        var newTags = TagNormalizer.NormalizeMany(input.Tags).OrderBy(v => v).ToList();
        if (!oldTags.SequenceEqual(newTags))
        {
            TrackField("Tags", string.Join(", ", oldTags), string.Join(", ", newTags));
            // Tags are replaced wholesale rather than diffed.
            db.ListingTags.RemoveRange(existingTags);
            foreach (var tag in newTags)
                db.ListingTags.Add(new ListingTag { ListingId = listingId, Value = tag });
        }

        // Versions, field edits and tag replacement are committed together in one save.
        if (versions.Count > 0) db.ListingVersions.AddRange(versions);
        await db.SaveChangesAsync();
    });

    public Task<SeoAudit> SaveSeoAuditAsync(
        int listingId, int seoScore, int? qualityScore, int? seoCoverage, int? qualityCoverage,
        List<(string Code, string Message, string Severity)> suggestions) => _db.QueryAsync(async db =>
    {
        var audit = new SeoAudit
        {
            ListingId = listingId,
            Score = seoScore,
            QualityScore = qualityScore,
            SeoCoverage = seoCoverage,
            QualityCoverage = qualityCoverage,
        };
        db.SeoAudits.Add(audit);
        // The audit is saved first so audit.Id exists for its suggestions; each tuple's Code is
        // stored as the suggestion's Category.
        await db.SaveChangesAsync();

        foreach (var (category, message, severity) in suggestions)
            db.SeoSuggestions.Add(new SeoSuggestion
            {
                SeoAuditId = audit.Id,
                Category = category,
                Message = message,
                Severity = severity,
            });

        // Les scores sont stockes directement sur l'annonce (un champ par score) :
        // la liste d'annonces lit Listing.SeoScore/QualityScore sans charger l'historique.
        var listing = await db.Listings.FirstAsync(l => l.Id == listingId);
        listing.SeoScore = seoScore;
        listing.QualityScore = qualityScore;

        await db.SaveChangesAsync();
        return audit;
    });

    public Task<SeoAudit?> GetLatestAuditAsync(int listingId) => _db.QueryAsync(async db =>
    {
        // The highest Id is taken as the latest audit; Suggestions are loaded explicitly because
        // the query does not include them.
        var audit = await db.SeoAudits
            .Where(a => a.ListingId == listingId)
            .OrderByDescending(a => a.Id)
            .FirstOrDefaultAsync();
        if (audit is not null)
            await db.Entry(audit).Collection(a => a.Suggestions).LoadAsync();
        return audit;
    });

    public Task ApplyBulkChangeAsync(int listingId, string fieldName, string? oldValue, string? newValue, string changeSource) => _db.RunAsync(async db =>
    {
        // Only the history row, the timestamp and the LocalModified status are written here; the
        // field value itself is not changed by this method.
        db.ListingVersions.Add(new ListingVersion
        {
            ListingId = listingId,
            FieldName = fieldName,
            OldValue = oldValue,
            NewValue = newValue,
            ChangeSource = changeSource,
        });
        // FirstAsync throws when the listing does not exist.
        var listing = await db.Listings.FirstAsync(l => l.Id == listingId);
        listing.UpdatedAt = DateTimeOffset.UtcNow;
        listing.SyncStatus = SyncStatus.LocalModified;
        await db.SaveChangesAsync();
    });

    public Task DeleteAsync(int listingId) => _db.RunAsync(async db =>
    {
        // FindAsync can return an already tracked instance without a query; a missing listing is a
        // silent no-op.
        var listing = await db.Listings.FindAsync(listingId);
        if (listing is null) return;

        // Child rows are staged for removal and deleted with the listing by the single save below.
        db.ListingTags.RemoveRange(db.ListingTags.Where(t => t.ListingId == listingId));
        db.ListingImages.RemoveRange(db.ListingImages.Where(i => i.ListingId == listingId));
        db.ListingVariations.RemoveRange(db.ListingVariations.Where(v => v.ListingId == listingId));
        db.ListingVersions.RemoveRange(db.ListingVersions.Where(v => v.ListingId == listingId));
        db.SeoAudits.RemoveRange(db.SeoAudits.Where(a => a.ListingId == listingId));
        db.Listings.Remove(listing);

        await db.SaveChangesAsync();
    });

    public Task MarkSyncedAsync(int listingId) => _db.RunAsync(async db =>
    {
        // Throws if the listing is missing; LastSyncedAt records the UTC time of the mark.
        var listing = await db.Listings.FirstAsync(l => l.Id == listingId);
        listing.SyncStatus = SyncStatus.Synced;
        listing.LastSyncedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync();
    });

    public Task<Listing> DuplicateAsync(int listingId) => _db.QueryAsync(async db =>
    {
        // The copy takes shop, text, price, currency, quantity, state and materials, but not the
        // external reference or variations; it starts as PendingUpload with " (copie)" appended to
        // the title.
        var source = await db.Listings.FirstAsync(l => l.Id == listingId);
        var tags = await db.ListingTags.Where(t => t.ListingId == listingId).Select(t => t.Value).ToListAsync();
        var images = await db.ListingImages.AsNoTracking().Where(i => i.ListingId == listingId).OrderBy(i => i.Rank).ToListAsync();

        var copy = new Listing
        {
            ShopId = source.ShopId,
            Title = source.Title + " (copie)",
            Description = source.Description,
            Price = source.Price,
            Currency = source.Currency,
            Quantity = source.Quantity,
            State = source.State,
            Materials = source.Materials,
            SyncStatus = SyncStatus.PendingUpload,
        };
        db.Listings.Add(copy);
        // First save gives copy.Id for the cloned tags and images.
        await db.SaveChangesAsync();

        // Tags pass through NormalizeMany again; images keep their source URLs and ranks, gaps
        // included.
        foreach (var tag in TagNormalizer.NormalizeMany(tags))
            db.ListingTags.Add(new ListingTag { ListingId = copy.Id, Value = tag });
        foreach (var img in images)
            db.ListingImages.Add(new ListingImage
            {
                ListingId = copy.Id,
                ShopId = copy.ShopId,
                Url = img.Url,
                Rank = img.Rank,
                SyncStatus = SyncStatus.PendingUpload,
            });

        await db.SaveChangesAsync();
        return copy;
    });
}
