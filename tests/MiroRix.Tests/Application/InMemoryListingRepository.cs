using MiroRix.Application.Listings;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Tests.Application;

/// <summary>The listing store the services use, kept in memory (one CSV shop); members no test reaches throw.</summary>
internal sealed class InMemoryListingRepository : IListingRepository
{
    private readonly Shop _shop = new() { Id = 1, EtsyShopId = 0, ShopName = "CSV" };
    public List<Listing> Listings { get; } = [];
    public List<ListingTag> Tags { get; } = [];
    public List<ListingImage> Images { get; } = [];
    public List<ListingVariation> Variations { get; } = [];
    public List<ListingVersion> Versions { get; } = [];
    public List<SeoAudit> Audits { get; } = [];

    public Task<List<Listing>> GetAllAsync() => Task.FromResult(Listings.OrderByDescending(l => l.Id).ToList());
    public Task<List<Listing>> GetByCatalogAsync(ListingCatalog catalog) =>
        Task.FromResult(catalog == ListingCatalog.Csv ? Listings.OrderByDescending(l => l.Id).ToList() : []);
    public Task<Listing?> GetByIdAsync(int id) => Task.FromResult(Listings.FirstOrDefault(l => l.Id == id));
    public Task<List<ListingTag>> GetTagsAsync(int listingId) => Task.FromResult(Tags.Where(t => t.ListingId == listingId).ToList());
    public Task<List<ListingImage>> GetImagesAsync(int listingId) =>
        Task.FromResult(Images.Where(i => i.ListingId == listingId).OrderBy(i => i.Rank).ToList());
    public Task<List<ListingVariation>> GetVariationsAsync(int listingId) =>
        Task.FromResult(Variations.Where(v => v.ListingId == listingId).ToList());
    public Task<Shop> GetOrCreateDefaultShopAsync() => Task.FromResult(_shop);

    public Task<int> ImportAsync(Shop shop, IEnumerable<ListingImportItem> items)
    {
        var count = 0;
        foreach (var item in items)
        {
            item.Listing.Id = Listings.Count + 1;
            item.Listing.ShopId = shop.Id;
            Listings.Add(item.Listing);
            Tags.AddRange(TagNormalizer.NormalizeMany(item.Tags).Select(t => new ListingTag { ListingId = item.Listing.Id, Value = t }));
            Images.AddRange(item.ImageUrls.Select((url, i) => new ListingImage { ListingId = item.Listing.Id, Url = url, Rank = i }));
            Variations.AddRange(item.Variations.Select(v => new ListingVariation { ListingId = item.Listing.Id, PropertyName = v.Item1, ValueName = v.Item2 }));
            count++;
        }
        return Task.FromResult(count);
    }

    public Task UpdateAsync(int listingId, ListingUpdateInput input, string changeSource)
    {
        var listing = Listings.Single(l => l.Id == listingId);
        void Track(string field, string? oldValue, string? newValue)
        {
            if (oldValue != newValue)
                Versions.Add(new ListingVersion { ListingId = listingId, FieldName = field, OldValue = oldValue, NewValue = newValue, ChangeSource = changeSource });
        }
        Track("Titre", listing.Title, input.Title);
        Track("Prix", listing.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            input.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        listing.Title = input.Title;
        listing.Description = input.Description;
        listing.Price = input.Price;
        listing.Quantity = input.Quantity;
        listing.ExternalReference = input.Sku;
        var newTags = TagNormalizer.NormalizeMany(input.Tags);
        Track("Tags", string.Join(", ", Tags.Where(t => t.ListingId == listingId).Select(t => t.Value)), string.Join(", ", newTags));
        Tags.RemoveAll(t => t.ListingId == listingId);
        Tags.AddRange(newTags.Select(t => new ListingTag { ListingId = listingId, Value = t }));
        return Task.CompletedTask;
    }

    public Task<SeoAudit> SaveSeoAuditAsync(int listingId, int seoScore, int? qualityScore, int? seoCoverage, int? qualityCoverage,
        List<(string Code, string Message, string Severity)> suggestions)
    {
        var audit = new SeoAudit
        {
            ListingId = listingId, Score = seoScore, QualityScore = qualityScore, SeoCoverage = seoCoverage, QualityCoverage = qualityCoverage,
            Suggestions = suggestions.Select(s => new SeoSuggestion { Category = s.Code, Message = s.Message, Severity = s.Severity }).ToList()
        };
        Audits.Add(audit);
        var listing = Listings.Single(l => l.Id == listingId);
        listing.SeoScore = seoScore;
        listing.QualityScore = qualityScore;
        return Task.FromResult(audit);
    }

    public Task<int> DeleteCsvCatalogAsync() => throw new NotSupportedException();
    public Task<List<ListingImage>> GetImagesForListingsAsync(IReadOnlyCollection<int> listingIds) => throw new NotSupportedException();
    public Task<int> CountAsync() => throw new NotSupportedException();
    public Task<int> CountPendingSyncAsync() => throw new NotSupportedException();
    public Task<Shop?> GetActiveShopAsync() => throw new NotSupportedException();
    public Task<SeoAudit?> GetLatestAuditAsync(int listingId) => throw new NotSupportedException();
    public Task ApplyBulkChangeAsync(int listingId, string fieldName, string? oldValue, string? newValue, string changeSource) => throw new NotSupportedException();
    public Task DeleteAsync(int listingId) => throw new NotSupportedException();
    public Task<Listing> DuplicateAsync(int listingId) => throw new NotSupportedException();
    public Task MarkSyncedAsync(int listingId) => throw new NotSupportedException();
}
