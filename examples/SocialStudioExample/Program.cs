// Social Studio en simulation : le module tel que le programme le crée (Program.cs), sur un
// répertoire de données temporaire et une base programme migrée puis garnie d'une boutique.
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Social;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Domain.Social;
using MiroRix.Infrastructure.Database;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Infrastructure.Social;
using MiroRix.Infrastructure.Social.Catalog;

// Eight hex characters of a new GUID give each run its own temporary directory.
var dataDirectory = Path.Combine(Path.GetTempPath(), "mirorix-social-" + Guid.NewGuid().ToString("N")[..8]);
Directory.CreateDirectory(dataDirectory);
// Every context built from these options opens the same SQLite file inside that directory.
var appDb = new DbContextOptionsBuilder<AppDbContext>()
    .UseSqlite("Data Source=" + Path.Combine(dataDirectory, "mirorix.db")).Options;
// The finally block deletes the temporary directory even when a step throws.
try
{
    // Base du programme : migrée, une boutique et deux annonces importées par le dépôt des annonces.
    using (var db = new AppDbContext(appDb)) db.Database.Migrate();
    // The repository gets a factory that creates a fresh context on the same options for each use.
    var listings = new ListingRepository(new DelegateDbContextFactory(() => new AppDbContext(appDb)));
    var shop = await listings.GetOrCreateDefaultShopAsync();
    // Each imported listing carries one tag, one image URL and an empty list.
    await listings.ImportAsync(shop,
    [
        new ListingImportItem(new Listing { Title = "Mug en céramique", Price = 18m, Currency = "EUR" }, ["mug"], ["https://i.etsystatic.com/demo/mug.jpg"], []),
        new ListingImportItem(new Listing { Title = "Bol en grès", Price = 24m, Currency = "EUR" }, ["bol"], ["https://i.etsystatic.com/demo/bol.jpg"], []),
    ]);

    // The catalog source reads the same program database that was just filled.
    var module = SocialStudioModule.CreateLocalSimulation(dataDirectory, new EtsyCatalogSource(() => new AppDbContext(appDb)));
    // The module's own storage must exist before any catalog, account or scheduler call.
    module.EnsureDatabase();

    // Produits de la boutique.
    var page = await module.Catalog.SearchAsync(new ProductQuery());
    foreach (var item in page.Items)
        Console.WriteLine($"Produit {item.ProductId} : {item.Title} — {item.Price} {item.Currency}");
    // Taking Items[0] requires the search to have returned at least one product.
    var product = await module.Catalog.GetAsync(page.Items[0].ProductId);
    var media = product.Images.Select(i => i.Url).ToList();

    // Comptes : connexion simulée.
    var facebook = await module.ConnectAccountAsync(SocialNetwork.Facebook);
    var instagram = await module.ConnectAccountAsync(SocialNetwork.Instagram);
    var pinterest = await module.ConnectAccountAsync(SocialNetwork.Pinterest);
    // The board id is set only for Pinterest targets here.
    AccountRef Ref(SocialAccount a, string? board = null) => new(a.Id, a.Network, a.ProviderAccountId, board);
    // A null time leaves the target without a scheduled date.
    PublicationTargetRequest Target(AccountRef account, DateTimeOffset? at = null) =>
        new(account, product.Title, "Nouveau : " + product.Title, "https://www.etsy.com/shop/demo", null, media, at, null);

    // Composition : validation par réseau.
    foreach (var account in new[] { Ref(facebook), Ref(pinterest) })
    {
        var t = Target(account);
        // Only Facebook and Pinterest are validated here; Instagram is not checked.
        var check = await module.Publishers.For(account.Network)
            .ValidateAsync(new PublishPayload(account.Network, account, t.Title!, t.Text, t.Link, t.AltText, t.MediaPaths, account.BoardId));
        Console.WriteLine($"{account.Network} : {(check.IsValid ? "valide" : string.Join(" ", check.Issues.Select(i => i.Message)))}");
    }

    // Publier maintenant, planifier, garder en brouillon ; replanifier, annuler ; jobs échus.
    await module.Scheduler.ScheduleAsync(new(product.ShopKey, product.ProductId, "Lancement", [Target(Ref(facebook)), Target(Ref(pinterest, "board-1"))], PublishNow: true, product));
    // Two targets are planned for tomorrow; the next two calls change them one by one.
    var later = await module.Scheduler.ScheduleAsync(new(product.ShopKey, product.ProductId, "Demain", [Target(Ref(instagram), DateTimeOffset.UtcNow.AddDays(1)), Target(Ref(facebook), DateTimeOffset.UtcNow.AddDays(1))], PublishNow: false, product));
    // A target with neither PublishNow nor a date stays a draft.
    await module.Scheduler.ScheduleAsync(new(product.ShopKey, product.ProductId, "Brouillon", [Target(Ref(pinterest, "board-1"))], PublishNow: false, product));
    // Moving the Instagram target one minute into the past makes its job due.
    await module.Scheduler.RescheduleAsync(later.TargetIds[0], DateTimeOffset.UtcNow.AddMinutes(-1));
    // The Facebook target of the same publication is cancelled.
    await module.Scheduler.CancelAsync(later.TargetIds[1]);
    Console.WriteLine($"Jobs échus exécutés : {await module.RunDueJobsAsync()}");

    // Every target of every publication of the shop prints its final state and remote URL.
    foreach (var publication in await module.Publications.ListByShopAsync(product.ShopKey))
    foreach (var target in publication.Targets)
        Console.WriteLine($"{publication.InternalTitle} · {target.Network} : {target.State} {target.RemoteUrl}");
}
finally
{
    // Pooled SQLite connections can keep the database file open, which would block the directory
    // delete.
    SqliteConnection.ClearAllPools();
    Directory.Delete(dataDirectory, recursive: true);
}
