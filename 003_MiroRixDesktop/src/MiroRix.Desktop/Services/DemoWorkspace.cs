/*
 * Builds a training workspace: a SQLite database in a local folder, seeded from a bundled JSON
 * fixture catalog, with repositories, an edit service and view-model factories all bound to that
 * database. A new database gets a full reset. An existing one only gains fixtures whose Id has no
 * marker setting yet. Each fixture becomes a draft listing with tags, ranked images, a media-audit
 * setting and computed SEO and quality scores. Its media paths are rewritten to file URIs in the
 * fixture folder, and uploads picked during training are copied into the workspace folder.
 */
using MiroRix.Application.Listings;
using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Desktop.ViewModels;
using MiroRix.Domain.Entities;
using MiroRix.Infrastructure.Database;
using MiroRix.Infrastructure.Database.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace MiroRix.Desktop.Services;

public sealed class DemoWorkspace
{
    private readonly Fixture[] _fixtures;
    private readonly IServiceProvider _services;
    private readonly AppNavigator _navigator;

    public int ListingLimit => _fixtures.Length;
    public string Root { get; }
    public AppDbContext Db { get; }
    public ListingRepository Repository { get; }
    public AppSettingRepository Settings { get; }
    public ListingEditService Editor { get; }

    public DemoWorkspace(IServiceProvider services, AppNavigator navigator, string? root = null)
    {
        _services = services;
        _navigator = navigator;
        // A missing catalog file or bad JSON throws here. A JSON null becomes an empty array, so
        // ListingLimit is 0 and Reset seeds only the shop.
        _fixtures = JsonSerializer.Deserialize<Fixture[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DemoFixtures", "catalog.json"))) ?? [];
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiroRix", "Demo");
        Directory.CreateDirectory(Root);
        Db = new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={Path.Combine(Root, "training.db")}").Options);
        Db.Database.EnsureCreated();
        Repository = new(Db);
        Settings = new(Db);
        Editor = new(Repository, Settings);
        // Keeps existing training edits; only the incremental path runs once any listing exists.
        if (!Db.Listings.Any()) Reset();
        else AddNewTrainingFixtures();
    }

    private void AddNewTrainingFixtures()
    {
        using var transaction = Db.Database.BeginTransaction();
        // First throws if no active shop row exists.
        var shop = Db.Shops.First(s => s.IsActive);
        // Fixtures without an Id carry no marker, so only Reset ever seeds them.
        foreach (var fixture in _fixtures.Where(f => f.Id is not null))
        {
            var key = $"demo:fixture:{fixture.Id}";
            if (!Db.AppSettings.Any(s => s.Key == key)) AddFixture(shop, fixture);
        }
        transaction.Commit();
        // Detaches everything added here so the long-lived context does not keep the seeded
        // entities tracked.
        Db.ChangeTracker.Clear();
    }

    public void Reset()
    {
        // Cleared first so entities already tracked are not written back by the SaveChanges calls
        // below after the bulk deletes.
        Db.ChangeTracker.Clear();
        using var transaction = Db.Database.BeginTransaction();
        // ExecuteDelete runs straight in the database, bypassing the tracker. Dependent tables are
        // cleared before Listings and Shops. Clearing AppSettings also drops every fixture marker
        // and media audit.
        Db.ListingVersions.ExecuteDelete();
        Db.SeoSuggestions.ExecuteDelete();
        Db.SeoAudits.ExecuteDelete();
        Db.ListingTags.ExecuteDelete();
        Db.ListingImages.ExecuteDelete();
        Db.Listings.ExecuteDelete();
        Db.AppSettings.ExecuteDelete();
        Db.Shops.ExecuteDelete();
        var shop = new Shop { EtsyShopId = 1, ShopName = "Démo · entraînement local", IsActive = true, Currency = "EUR" };
        Db.Shops.Add(shop);
        // Saved before the fixtures so shop.Id holds its generated key when AddFixture uses it.
        Db.SaveChanges();
        foreach (var fixture in _fixtures) AddFixture(shop, fixture);
        transaction.Commit();
        Db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Runs inside the caller's transaction; it saves twice per fixture.
    /// </summary>
    private void AddFixture(Shop shop, Fixture fixture)
    {
        var listing = new Listing {
            ShopId = shop.Id,
            Title = fixture.Title,
            Description = fixture.Description,
            Price = fixture.Price,
            Quantity = fixture.Quantity,
            Currency = fixture.Currency,
            Materials = fixture.Materials,
            ExternalReference = fixture.Reference,
            State = "draft",
            RemoteId = null
        };
        Db.Listings.Add(listing);
        // Saved now so listing.Id is generated before the tags, images and settings below
        // reference it.
        Db.SaveChanges();
        // The stored audit describes local copies, so every photo and video path is resolved into
        // the bundled fixture folder and the Etsy ids are cleared.
        var media = fixture.Media with {
            Photos = fixture.Media.Photos?.Select(p => p with { Url = FixtureFileUri(p.Url), EtsyImageId = null }).ToList(),
            Videos = fixture.Media.Videos?.Select(v => v with { Url = FixtureFileUri(v.Url), ThumbnailUrl = FixtureFileUri(v.ThumbnailUrl), EtsyVideoId = null }).ToList(),
            Source = "Copie locale · Démo"
        };
        Db.ListingTags.AddRange(fixture.Tags.Select(t => new ListingTag { ListingId = listing.Id, Value = t }));
        // Rank follows photo order, so the first photo gets 0 and the third gets 2. A null photo
        // URL becomes an empty string.
        Db.ListingImages.AddRange((media.Photos ?? []).Select((p, i) => new ListingImage { ListingId = listing.Id, ShopId = shop.Id, Url = p.Url ?? "", Rank = i }));
        Db.AppSettings.Add(new AppSetting { Key = $"listing:{listing.Id}:media-audit", Value = JsonSerializer.Serialize(media) });
        if (fixture.Id is not null) Db.AppSettings.Add(new AppSetting { Key = $"demo:fixture:{fixture.Id}", Value = "added" });
        // Both scores use the fixture text and the rewritten media, and the final SaveChanges
        // persists them.
        listing.SeoScore = EtsySeoScoringService.Evaluate(listing.Title, listing.Description, fixture.Tags).Score;
        listing.QualityScore = ListingQualityScoringService.Evaluate(media.Photos?.Count, media).Score;
        Db.SaveChanges();
    }

    /// <summary>
    /// The factories take only dialogs, pickers and the navigator from the service provider; the
    /// repositories and services come from this workspace's database. The null arguments leave
    /// those dependencies absent.
    /// </summary>
    public ListingsViewModel CreateListings()
        => new(Repository, new ListingVersionRepository(Db), new CsvListingImportService(Repository, Editor), new CsvListingExportService(Repository),
            Editor, _services.GetRequiredService<IFilePickerService>(), _services.GetRequiredService<IDialogService>(), _navigator, null, null, Settings, _services.GetRequiredService<IMediaFilePicker>()){DemoWorkspace = this,IsDemoMode=true};
    public ListingEditorViewModel CreateEditor()
        => new(Repository, new ListingVersionRepository(Db), Editor, _navigator, Settings, null, null, null, null, _services.GetRequiredService<IDialogService>(), _services.GetRequiredService<IMediaFilePicker>()) { DemoWorkspace = this };
    public BulkEditorViewModel CreateBulk()
        => new(Repository, new BulkEditService(Repository, Settings), _navigator);

    /// <summary>
    /// Copies a user file into Uploads under a random 32-hex-digit name that keeps the original
    /// extension, then returns the copy's file URI.
    /// </summary>
    public string CopyUpload(string path)
    {
        var directory = Path.Combine(Root, "Uploads");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        File.Copy(path, target);
        return new Uri(target).AbsoluteUri;
    }
    /// <summary>
    /// Only the file name is kept, so any directory in the fixture path is dropped; for example,
    /// img/a.jpg resolves to DemoFixtures/a.jpg.
    /// </summary>
    internal static string? FixtureFileUri(string? filename)
        => filename is null ? null : new Uri(Path.Combine(AppContext.BaseDirectory, "DemoFixtures", Path.GetFileName(filename))).AbsoluteUri;
    /// <summary>
    /// One catalog.json entry; a non-null Id is what makes incremental seeding possible.
    /// </summary>
    public sealed record Fixture(string Title, string Description, decimal Price, int Quantity, string Currency, string? Materials, string Reference, string[] Tags, ListingMediaAudit Media, string? Id = null);
}
