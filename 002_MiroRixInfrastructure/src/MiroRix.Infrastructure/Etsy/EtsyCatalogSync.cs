/*
 * Mirrors one Etsy shop's catalog into the local database and makes that shop the only active one.
 * ApplyAsync works in two phases. Inside one transaction it upserts the shop, its connection row
 * and each listing keyed by Etsy id, then replaces the tags and photos of the listings it
 * overwrote and stores JSON snapshots in app settings. After the commit it rescores each
 * overwritten listing through a ListingEditService built on the same context factory.
 * DisconnectAsync deactivates the Etsy shops and drops all connection rows, but keeps the catalog
 * data.
 */
namespace MiroRix.Infrastructure.Etsy;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Etsy;
using MiroRix.Application.Listings;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Infrastructure.Database;
using MiroRix.Infrastructure.Database.Repositories;

/// <summary>
/// Copie locale du catalogue Etsy : la boutique, ses annonces, leurs tags et photos, repérés par leurs ids Etsy.
/// Une annonce modifiée localement et pas encore envoyée n'est jamais écrasée.
/// </summary>
public sealed class EtsyCatalogSync
{
    /// <summary>Référence de la session protégée qui porte les jetons (jamais les jetons eux-mêmes).</summary>
    private const string SessionRef = "etsy-session";

    /// <summary>
    /// A factory rather than one context, because the transaction's context is disposed before
    /// rescoring and the rescoring repositories open their own contexts from it.
    /// </summary>
    private readonly Func<AppDbContext> _createDb;

    public EtsyCatalogSync(Func<AppDbContext> createDb)
    {
        _createDb = createDb;
    }

    /// <summary>
    /// Enregistre la boutique et ses annonces, active la boutique Etsy puis recalcule les scores
    /// des annonces écrites. Sans <paramref name="sections"/>, les catégories locales restent.
    /// </summary>
    public async Task<EtsySyncResult> ApplyAsync(EtsyShopData shopData, List<EtsyListingData> listings,
        DateTimeOffset expiresAt, string? scopes, IReadOnlyDictionary<long, string>? sections,
        CancellationToken ct = default)
    {
        // preserved counts listings kept because of local edits; conflicts counts the subset of
        // those whose Etsy UpdatedAt differs from the one last stored.
        int added = 0, updated = 0, preserved = 0, conflicts = 0;
        // Only listings whose fields were overwritten from Etsy go here. These get new tags and
        // images and are rescored after the commit.
        var written = new List<Listing>();
        var now = DateTimeOffset.UtcNow;

        // The context is scoped to this block so it is disposed before the rescoring phase opens
        // its own contexts.
        await using (var db = _createDb())
        {
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            // All shops are loaded, not just the matching one, because every other shop is
            // deactivated below.
            var shops = await db.Shops.ToListAsync(ct);
            var shop = shops.FirstOrDefault(s => s.EtsyShopId == shopData.RemoteId);
            if (shop is null)
            {
                shop = new Shop { EtsyShopId = shopData.RemoteId };
                db.Shops.Add(shop);
            }
            shop.ShopName = shopData.Name;
            shop.Currency = shopData.Currency;
            shop.UpdatedAt = now;
            foreach (var other in shops) other.IsActive = false;
            shop.IsActive = true;
            // Saved here so that a new shop has its database Id before the connection and listings
            // use shop.Id.
            await db.SaveChangesAsync(ct);

            var connection = await db.ShopConnections.FirstOrDefaultAsync(c => c.ShopId == shop.Id, ct);
            if (connection is null)
            {
                connection = new ShopConnection { ShopId = shop.Id };
                db.ShopConnections.Add(connection);
            }
            // Both token references point at the same protected session key.
            connection.EncryptedAccessTokenRef = SessionRef;
            connection.EncryptedRefreshTokenRef = SessionRef;
            connection.AccessTokenExpiresAt = expiresAt;
            connection.Scopes = scopes ?? string.Empty;
            connection.UpdatedAt = now;

            // Only this shop's listings that already carry an Etsy id can be matched. Two stored
            // listings with the same RemoteId would make ToDictionary throw.
            var stored = (await db.Listings.Where(l => l.ShopId == shop.Id && l.RemoteId != null).ToListAsync(ct))
                .ToDictionary(l => l.RemoteId!.Value);
            var pairs = new List<(Listing Listing, EtsyListingData Data, bool Keep)>();
            foreach (var data in listings)
            {
                // Example: a stored listing marked LocalModified whose Etsy UpdatedAt has changed
                // gives preserved=1 and conflicts=1. Its local fields stay untouched, and it joins
                // pairs with Keep=true only to refresh its remote snapshot.
                if (stored.TryGetValue(data.RemoteId, out var listing)
                    && listing.SyncStatus is SyncStatus.LocalModified or SyncStatus.Conflict)
                {
                    preserved++;
                    if (data.UpdatedAt != listing.RemoteUpdatedAt) conflicts++;
                    pairs.Add((listing, data, true));
                    continue;
                }
                // A failed TryGetValue leaves listing null, so this branch means no stored listing
                // had that Etsy id.
                if (listing is null)
                {
                    listing = new Listing { ShopId = shop.Id, RemoteId = data.RemoteId };
                    db.Listings.Add(listing);
                    added++;
                }
                else updated++;

                listing.Title = data.Title;
                listing.Description = data.Description;
                listing.Price = data.Price;
                listing.Currency = data.Currency;
                listing.Quantity = data.Quantity;
                listing.State = data.State;
                listing.Materials = data.Materials;
                listing.ExternalReference = data.Reference;
                // When sections is null, SectionId is left as is. When sections is given, a null
                // ShopSectionId or an Etsy section absent from the map clears it to null.
                if (sections is not null)
                    listing.SectionId = data.ShopSectionId is { } section ? sections.GetValueOrDefault(section) : null;
                listing.SyncStatus = SyncStatus.Synced;
                listing.RemoteUpdatedAt = data.UpdatedAt;
                listing.LastSyncedAt = now;
                listing.UpdatedAt = now;
                pairs.Add((listing, data, false));
                written.Add(listing);
            }
            // Saved so that new listings have Ids before tags, images and setting keys use
            // listing.Id.
            await db.SaveChangesAsync(ct);

            var ids = written.Select(l => l.Id).ToList();
            // Tags and images are replaced wholesale, and only for written listings; preserved
            // listings keep theirs.
            db.ListingTags.RemoveRange(db.ListingTags.Where(t => ids.Contains(t.ListingId)));
            db.ListingImages.RemoveRange(db.ListingImages.Where(i => ids.Contains(i.ListingId)));
            // The setting keys for every pair, plus the last-sync key, are fetched in one query so
            // that Set can either update an existing row or add a new one.
            var keys = pairs.SelectMany(p => new[] { $"listing:{p.Listing.Id}:remote-snapshot", $"listing:{p.Listing.Id}:media-audit" })
                .Append("etsy_last_sync").ToList();
            var settings = await db.AppSettings.Where(s => keys.Contains(s.Key)).ToDictionaryAsync(s => s.Key, ct);
            // Set also records new rows in the dictionary, so a second call with the same key
            // updates that row instead of inserting a duplicate.
            void Set(string key, string value)
            {
                if (!settings.TryGetValue(key, out var setting))
                    db.AppSettings.Add(settings[key] = setting = new AppSetting { Key = key });
                setting.Value = value;
                setting.UpdatedAt = now;
            }

            foreach (var (listing, data, keep) in pairs)
            {
                // Relevé distant (vues Etsy) toujours à jour, même quand la version locale est conservée.
                Set($"listing:{listing.Id}:remote-snapshot", JsonSerializer.Serialize(data));
                if (keep) continue;
                Set($"listing:{listing.Id}:media-audit", JsonSerializer.Serialize(data.Media));
                foreach (var tag in TagNormalizer.NormalizeMany(data.Tags))
                    db.ListingTags.Add(new ListingTag { ListingId = listing.Id, Value = tag });
                // Ranks follow Etsy's photo order, counting only photos with a non-blank URL. For
                // example, usable photos at positions 0, 2 and 3 get ranks 0, 1 and 2.
                var rank = 0;
                foreach (var photo in (data.Media.Photos ?? []).Where(p => !string.IsNullOrWhiteSpace(p.Url)))
                    db.ListingImages.Add(new ListingImage
                    {
                        ListingId = listing.Id,
                        ShopId = shop.Id,
                        RemoteId = photo.EtsyImageId,
                        Url = photo.Url!,
                        Rank = rank++,
                        SyncStatus = SyncStatus.Synced,
                        LastSyncedAt = now,
                    });
            }
            // Round-trip ISO 8601 timestamp.
            Set("etsy_last_sync", now.ToString("O"));
            await db.SaveChangesAsync(ct);
            // The commit comes before rescoring, so a rescoring failure does not roll back the
            // synced data.
            await transaction.CommitAsync(ct);
        }

        var factory = new DelegateDbContextFactory(_createDb);
        var editor = new ListingEditService(new ListingRepository(factory), new AppSettingRepository(factory));
        foreach (var listing in written)
        {
            // Cancelling here leaves earlier listings rescored and later ones not, while the sync
            // itself stays committed.
            ct.ThrowIfCancellationRequested();
            await editor.RescoreAsync(listing.Id);
        }

        // The last figure is the number of listings received, preserved ones included.
        return new EtsySyncResult(added, updated, preserved, conflicts, listings.Count);
    }

    /// <summary>Désactive la boutique Etsy et réactive le catalogue CSV (EtsyShopId = 0) s'il existe ; les données restent.</summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await using var db = _createDb();
        foreach (var shop in await db.Shops.ToListAsync(ct))
            shop.IsActive = shop.EtsyShopId == 0;
        // Removes every connection row, whatever shop it belongs to.
        db.ShopConnections.RemoveRange(db.ShopConnections);
        await db.SaveChangesAsync(ct);
    }
}
