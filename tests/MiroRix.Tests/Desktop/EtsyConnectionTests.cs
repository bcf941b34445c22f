/*
 * Runs the Etsy features of the program against a local HTTPS server loaded with etsy-data.json,
 * using the program's own gateway client and view models. The main test walks the whole chain in
 * order: connect by pasting the authorization code, sync the catalogue, publish an edited title,
 * sync orders and add tracking, and each step uses the session the connection step stored. After
 * every write it reads the server back through the gateway to confirm the change arrived. The
 * other tests check that competitor search uses the saved focus keyword, that a rejected session
 * asks for reconnection and that a stopped server is reported.
 */
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Etsy;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Etsy;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

/// <summary>The Etsy jobs through the program's classes, against the Etsy stand-in on 127.0.0.1 with its shipped data.</summary>
[Collection(ProgramCollection.Name)]
public sealed class EtsyConnectionTests
{
    /// <summary>
    /// Records the address instead of opening a browser, so the test can follow the consent link
    /// itself.
    /// </summary>
    private sealed class Browser : IExternalBrowser
    {
        public Uri? Opened { get; private set; }
        public void Open(Uri uri) => Opened = uri;
    }

    private sealed class Confirm : IDialogService
    {
        /// <summary>
        /// Every confirmation answers yes, so publishing goes ahead without a dialog.
        /// </summary>
        public Task<bool> ConfirmAsync(string title, string message, string confirmLabel = "Confirmer", bool isDestructive = true) => Task.FromResult(true);
    }

    // The program's gateway client, trusting the stand-in's own certificate.
    private static async Task<(WebApplication Server, HttpClient Http, EtsyGatewayClient Gateway)> StartAsync()
    {
        // The data file is read from the test output folder.
        var (server, client) = await StandIn.StartHttpsAsync("--EtsyData", Path.Combine(AppContext.BaseDirectory, "etsy-data.json"));
        var http = client();
        // The gateway uses the same client as the test, so both reach the same server.
        return (server, http, new EtsyGatewayClient(http));
    }

    /// <summary>
    /// Builds order sync from the gateway and the stored session, wired as the program does.
    /// </summary>
    private static EtsyOrderSynchronization Orders(IServiceProvider services, IEtsyGateway gateway) =>
        new(gateway, services.GetRequiredService<IEtsySessionStore>(), services.GetRequiredService<EtsyOrderSync>());

    [AvaloniaFact]
    public async Task Pasted_code_connects_then_catalogue_sync_publish_order_sync_and_tracking_reach_the_stand_in()
    {
        var services = ProgramHost.Create();
        var (server, http, gateway) = await StartAsync();
        await using var _ = server;
        var browser = new Browser();
        var connection = ActivatorUtilities.CreateInstance<ShopConnectionViewModel>(services, gateway, browser);
        await connection.Initialization;
        var window = new Window { Width = 1200, Height = 1400, Content = new ShopConnectionView { DataContext = connection } };
        window.Show();

        Box(window, "https://votre-serveur.example").Text = http.BaseAddress!.AbsoluteUri;
        Click(Button(window, "Connecter ma boutique Etsy"));
        await connection.BeginConnectionCommand.ExecutionTask!;
        // The program builds a consent address on the real Etsy host; the test then requests the
        // same path and query from the local server, since a relative URI is resolved against the
        // client's base address.
        Assert.Equal("www.etsy.com", browser.Opened!.Host);
        // Etsy's consent page (the stand-in's) allows, and the gateway's callback page shows the code to paste.
        var consent = await http.GetStringAsync(browser.Opened.PathAndQuery);
        // Follows the href of the element with id "allow", HTML-decoded because the page escapes
        // entities such as ampersands.
        var callback = await http.GetStringAsync(WebUtility.HtmlDecode(Regex.Match(consent, "id=\"allow\" href=\"([^\"]+)\"").Groups[1].Value));
        var pasted = WebUtility.HtmlDecode(Regex.Match(callback, "<pre id=\"code\">(.*)</pre>").Groups[1].Value);

        var response = Box(window, "Collez ici le code de retour…");
        // Keeps only the second &-separated part of the pasted text and puts a different state in
        // front, so the code no longer matches the request started here and is refused.
        response.Text = "state=autre&" + pasted.Split('&')[1];
        Click(Button(window, "Valider l’autorisation"));
        await connection.CompleteConnectionCommand.ExecutionTask!;
        Assert.Equal("Ce code ne correspond pas à la demande lancée sur cet ordinateur.", connection.StatusMessage);
        response.Text = pasted;
        Click(Button(window, "Valider l’autorisation"));
        await connection.CompleteConnectionCommand.ExecutionTask!;
        Assert.True(Shows(window, "AtelierLavande"));
        var session = (await services.GetRequiredService<IEtsySessionStore>().LoadAsync())!;
        // The session stores the granted scopes as one space-separated string.
        Assert.Equal("listings_r listings_w transactions_r transactions_w", session.Scopes);

        Click(Button(window, "Synchroniser le catalogue"));
        await connection.SynchronizeCommand.ExecutionTask!;
        // The local catalogue starts empty, so all four listings read are added.
        Assert.StartsWith("4 annonces lues : 4 ajoutées", connection.StatusMessage);
        var listings = services.GetRequiredService<IListingRepository>();
        // Listing 1501001 must arrive with its section and both of its images, which shows the
        // sync stores more than the listing row.
        var candle = (await listings.GetByCatalogAsync(ListingCatalog.Connected)).Single(l => l.RemoteId == 1501001);
        Assert.Equal(("Bougies", 2), (candle.SectionId, (await listings.GetImagesAsync(candle.Id)).Count));
        // A main view model built on this connection shows the connected shop in its status.
        Assert.Equal("Etsy · AtelierLavande", ActivatorUtilities.CreateInstance<MainViewModel>(services, connection).EtsyStatusDisplay);

        var editor = ActivatorUtilities.CreateInstance<ListingEditorViewModel>(services, gateway, (IDialogService)new Confirm());
        await editor.LoadAsync(candle.Id);
        editor.EditTitle = "Bougie lavande en cire de soja, 40 heures";
        await editor.PublishToEtsyCommand.ExecuteAsync(null);
        // Reads the active listings back from the server to prove the new title was published and
        // not only saved locally.
        var online = await gateway.ListingsAsync(session, "active", 0, TestContext.Current.CancellationToken);
        Assert.Equal(editor.EditTitle, online.Results.Single(l => l.RemoteId == 1501001).Title);

        var orders = ActivatorUtilities.CreateInstance<OrdersViewModel>(services, gateway, Orders(services, gateway));
        await orders.SynchronizeCommand.ExecuteAsync(null);
        // Sorted because sync order is not fixed; all three receipts from the data file must be
        // present.
        Assert.Equal([3100001L, 3100002L, 3100003L], orders.Orders.Select(o => o.RemoteId).Order());
        await orders.CreateShipmentAsync(orders.Orders.Single(o => o.CanShip), new EtsyCarrierOption("Colissimo", "colissimo"), "6A0000000001");
        var shipped = (await gateway.ReceiptsAsync(session, 0, TestContext.Current.CancellationToken)).Results.Single(r => r.RemoteId == 3100001);
        Assert.Equal(("colissimo", "6A0000000001", true), (shipped.CarrierName, shipped.TrackingCode, shipped.IsShipped));
        // The local order's tracking summary is refreshed as "carrier · code" after the shipment
        // is sent.
        Assert.Equal("colissimo · 6A0000000001", orders.Orders.Single(o => o.RemoteId == 3100001).TrackingSummary);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Competitor_search_uses_the_main_keyword_saved_for_a_listing()
    {
        var services = ProgramHost.Create(db => ProgramHost.AddShop(db, new Listing { Title = "Bougie et savon", Currency = "EUR" }));
        var (server, http, gateway) = await StartAsync();
        await using var _ = server;
        var listing = (await services.GetRequiredService<IListingRepository>().GetAllAsync()).Single();
        await services.GetRequiredService<IListingRepository>().UpdateAsync(listing.Id, new ListingUpdateInput(listing.Title, "", 0m, 0, ["bougie", "savon bio"]), "manuel");
        var settings = services.GetRequiredService<IAppSettingRepository>();
        await settings.SetAsync("etsy_gateway_url", http.BaseAddress!.AbsoluteUri);
        // The focus keyword is stored per listing under a key built from its id; the search must
        // use it, not the words of the title.
        await settings.SetAsync($"listing:{listing.Id}:focus", "savon bio");

        var competitors = ActivatorUtilities.CreateInstance<CompetitorsViewModel>(services, ActivatorUtilities.CreateInstance<CompetitorDiscoveryService>(services, gateway));
        await competitors.SearchCommand.ExecuteAsync(null);
        Assert.Equal("1 boutique(s) concurrente(s) trouvée(s), 1 annonce(s) publique(s) au total.", competitors.StatusMessage);
        Assert.Equal(["Savon au lait de chèvre bio"], competitors.Competitors.Single().Listings.Select(l => l.Title));
    }

    [AvaloniaFact]
    public async Task A_revoked_session_asks_to_reconnect_and_an_unreachable_gateway_is_reported()
    {
        var services = ProgramHost.Create();
        var (server, http, gateway) = await StartAsync();
        await using var _ = server;
        await services.GetRequiredService<IEtsySessionStore>().SaveAsync(new EtsySession
        {
            BackendUrl = http.BaseAddress!.AbsoluteUri, AccessToken = "sdc1_revoque", RefreshToken = "revoque", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
            Scopes = "listings_r transactions_r transactions_w", Shop = new EtsyShopData(41235001, "AtelierLavande", "EUR"),
        });
        var orders = ActivatorUtilities.CreateInstance<OrdersViewModel>(services, gateway, Orders(services, gateway));
        await orders.SynchronizeCommand.ExecuteAsync(null);
        // A rejected session sets the reconnect flag and a reconnect message rather than failing
        // silently.
        Assert.True(orders.NeedsReconnect);
        Assert.Equal("La connexion Etsy a expiré ou a été révoquée. Reconnectez la boutique.", orders.StatusMessage);

        // Stopping the server makes it unreachable for the connection check that follows.
        await server.StopAsync();
        var connection = ActivatorUtilities.CreateInstance<ShopConnectionViewModel>(services, gateway);
        await connection.Initialization;
        await connection.CheckServerCommand.ExecuteAsync(null);
        Assert.StartsWith("Le serveur de connexion est injoignable.", connection.StatusMessage);
    }
}
