/*
 * Runs the social publishing module in its local simulation over a temporary program database
 * holding one shop with two imported listings. InitializeAsync seeds the listings before the
 * module is built on that database, and DisposeAsync releases pooled SQLite connections before
 * deleting the data folder. The tests browse the catalog, validate and publish payloads per
 * network, drive the scheduler through drafts, cancellations, reschedules and due runs, and
 * connect simulated accounts.
 */
using Microsoft.Data.Sqlite;
using MiroRix.Application.Social;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Domain.Social;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Infrastructure.Social;
using MiroRix.Infrastructure.Social.Auth;
using MiroRix.Infrastructure.Social.Catalog;
using MiroRix.Infrastructure.Social.Providers;
using MiroRix.Tests.Infrastructure;

namespace MiroRix.Tests.Social;

/// <summary>Social Studio as Program.cs creates it, over a migrated program database holding one shop.</summary>
public sealed class SocialStudioModuleTests : IAsyncLifetime
{
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("mirorix-social-").FullName;
    private readonly TestDatabase _database = new();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private SocialStudioModule _module = null!;

    public async ValueTask InitializeAsync()
    {
        var listings = new ListingRepository(_database.Factory);
        // Two listings go into the default shop: the mug with two images and the bowl with one.
        await listings.ImportAsync(await listings.GetOrCreateDefaultShopAsync(),
        [
            new ListingImportItem(new Listing { Title = "Mug en céramique", Price = 18m, Currency = "EUR" }, [], ["https://img.test/mug-1.jpg", "https://img.test/mug-2.png"], []),
            new ListingImportItem(new Listing { Title = "Bol en grès", Price = 24m, Currency = "EUR" }, [], ["https://img.test/bol.jpg"], []),
        ]);
        _module = SocialStudioModule.CreateLocalSimulation(_dataDirectory, new EtsyCatalogSource(_database.Create));
        // Creates the module's own storage before any test uses it.
        _module.EnsureDatabase();
    }

    public ValueTask DisposeAsync()
    {
        // Pooled SQLite connections would otherwise keep the database files open and block the
        // folder's deletion.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDirectory, recursive: true);
        _database.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Connects a simulated account and wraps it as a reference; the board is only used by the
    /// Pinterest tests.
    /// </summary>
    private async Task<AccountRef> AccountAsync(SocialNetwork network, string? board = null)
    {
        var account = await _module.ConnectAccountAsync(network);
        return new AccountRef(account.Id, network, account.ProviderAccountId, board);
    }

    private static PublicationTargetRequest Target(AccountRef account, string title = "Mug", DateTimeOffset? at = null) =>
        new(account, title, "Fait main.", "https://shop.test/mug", null, ["https://img.test/mug-1.jpg"], at, null);

    /// <summary>
    /// With now true the targets are published at once. With false, targets with a time are
    /// scheduled and those without one stay drafts.
    /// </summary>
    private Task<ScheduleResult> ScheduleAsync(bool now, params PublicationTargetRequest[] targets) =>
        _module.Scheduler.ScheduleAsync(new PublicationRequest(_module.Catalog.ShopKey, "1", "Mug", targets, now));

    /// <summary>
    /// Re-reads one target through its publication, so each check sees the stored state.
    /// </summary>
    private async Task<SocialPublicationTarget> TargetAsync(Guid targetId) =>
        (await _module.Publications.GetByTargetAsync(targetId)).Targets.Single(t => t.Id == targetId);

    [Fact]
    public async Task Browses_the_active_shops_products_with_their_images_in_rank_order()
    {
        var page = await _module.Catalog.SearchAsync(new ProductQuery());
        // The bowl ranks before the mug even though the mug was imported first, and the mug's
        // first image is its primary.
        Assert.Equal(["Bol en grès", "Mug en céramique"], page.Items.Select(i => i.Title));
        Assert.Equal("https://img.test/mug-1.jpg", page.Items[1].PrimaryImageUrl);
        Assert.Single((await _module.Catalog.SearchAsync(new ProductQuery(Search: "Bol"))).Items);

        var mug = await _module.Catalog.GetAsync(page.Items[1].ProductId);
        // The shop key is a prefix joined to the shop's external id, which is 0 for the default
        // shop.
        Assert.Equal(("etsy:0", "Mug en céramique", 18m), (mug.ShopKey, mug.Title, mug.Price));
        Assert.Equal(["https://img.test/mug-1.jpg", "https://img.test/mug-2.png"], mug.Images.Select(i => i.Url));

        // Another shop made active while the module runs: the key follows it.
        Assert.Equal("etsy:0", _module.Catalog.ShopKey);
        using (var db = _database.Create())
        {
            // Switches the active shop directly in the database; the key is read again on access
            // rather than fixed when the module starts.
            db.Shops.Single().IsActive = false;
            db.Shops.Add(new Shop { EtsyShopId = 42, ShopName = "Atelier 2" });
            db.SaveChanges();
        }
        Assert.Equal("etsy:42", _module.Catalog.ShopKey);
    }

    [Fact]
    public async Task Composing_refuses_what_a_network_cannot_take_with_its_messages()
    {
        var pinterest = await AccountAsync(SocialNetwork.Pinterest);
        var longTitle = new string('a', 101);
        // The title is one character over the 100 allowed.
        PublishPayload Payload(AccountRef a) => new(a.Network, a, longTitle, "Fait main.", null, null, ["https://img.test/mug-1.jpg"], a.BoardId);

        var refused = await _module.Publishers.For(SocialNetwork.Pinterest).ValidateAsync(Payload(pinterest));
        Assert.False(refused.IsValid);
        // Pinterest reports both the title length and the missing board, while Facebook accepts
        // the same payload.
        Assert.Equal(["Le titre dépasse 100 caractères.", "Un tableau Pinterest doit être sélectionné."], refused.Issues.Select(i => i.Message));
        Assert.True((await _module.Publishers.For(SocialNetwork.Facebook).ValidateAsync(Payload(await AccountAsync(SocialNetwork.Facebook)))).IsValid);

        // Published anyway, the refused target fails on the validator's code.
        var result = await ScheduleAsync(true, Target(pinterest));
        var target = await TargetAsync(result.TargetIds[0]);
        // Publishing still runs validation: the target fails and keeps the validator's code.
        Assert.Equal((PublicationTargetState.Failed, "board.required"), (target.State, target.LastErrorCode));
    }

    [Fact]
    public async Task Publishes_now_schedules_keeps_drafts_cancels_reschedules_and_runs_due_jobs()
    {
        var facebook = await AccountAsync(SocialNetwork.Facebook);
        var instagram = await AccountAsync(SocialNetwork.Instagram);
        var pinterest = await AccountAsync(SocialNetwork.Pinterest, "board-1");
        var tomorrow = DateTimeOffset.UtcNow.AddDays(1);

        // Published at once through the simulated provider, which returns a simulation URL.
        var now = await TargetAsync((await ScheduleAsync(true, Target(facebook))).TargetIds[0]);
        Assert.Equal(PublicationTargetState.Published, now.State);
        Assert.StartsWith("https://simulation.local/facebook/SIM-", now.RemoteUrl);
        var draft = await ScheduleAsync(false, Target(facebook));
        Assert.Equal(PublicationTargetState.Draft, (await TargetAsync(draft.TargetIds[0])).State);

        // Three targets for tomorrow, so nothing is due yet.
        var later = (await ScheduleAsync(false, Target(instagram, at: tomorrow), Target(pinterest, at: tomorrow), Target(facebook, at: tomorrow))).TargetIds;
        Assert.Equal(0, await _module.RunDueJobsAsync());
        // Cancels the Pinterest target, moves Instagram later and then into the past, and gives
        // the draft a past time, which makes it due.
        await _module.Scheduler.CancelAsync(later[1]);
        await _module.Scheduler.RescheduleAsync(later[0], tomorrow.AddHours(1));
        await _module.Scheduler.RescheduleAsync(later[0], DateTimeOffset.UtcNow.AddMinutes(-1));
        await _module.Scheduler.RescheduleAsync(draft.TargetIds[0], DateTimeOffset.UtcNow.AddMinutes(-1));

        // Two jobs run, Instagram and the former draft. Facebook stays scheduled for tomorrow and
        // the cancelled target is left alone.
        Assert.Equal(2, await _module.RunDueJobsAsync());
        Assert.Equal(
            [PublicationTargetState.Published, PublicationTargetState.Cancelled, PublicationTargetState.Scheduled, PublicationTargetState.Published],
            [(await TargetAsync(later[0])).State, (await TargetAsync(later[1])).State, (await TargetAsync(later[2])).State, (await TargetAsync(draft.TargetIds[0])).State]);
        // Instagram was rescheduled twice but tried once, and a further run finds nothing due.
        Assert.Single((await TargetAsync(later[0])).Attempts);
        Assert.Equal(0, await _module.RunDueJobsAsync());
    }

    [Fact]
    public async Task Connecting_registers_one_simulated_account_per_network_while_the_real_sign_in_is_not_configured()
    {
        var first = await _module.ConnectAccountAsync(SocialNetwork.Pinterest);
        // Connecting the same network again returns the existing account rather than adding one.
        var again = await _module.ConnectAccountAsync(SocialNetwork.Pinterest);
        var account = Assert.Single(await _module.Accounts.ListAsync(_module.Catalog.ShopKey));
        Assert.Equal((first.Id, SocialAccountState.Connected), (account.Id, account.State));
        Assert.Equal(first.Id, again.Id);

        // The real flow with default providers, given null for its other dependencies, reports
        // NotConfigured.
        var outcome = await new SocialConnectionFlow(SocialProvidersDefaults.Create(), null!, null!, null!, null!).ConnectAsync(SocialNetwork.Pinterest);
        Assert.Equal(ConnectionStatus.NotConfigured, outcome.Status);
    }
}
