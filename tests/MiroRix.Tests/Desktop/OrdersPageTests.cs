/*
 * Drives the orders and customers pages of the running program in a headless window, over receipts
 * that are stored before the window opens. OpenAsync builds a fresh service provider seeded with
 * one shop. It passes a JSON list of receipts to EtsyOrderSync.ApplyAsync, and only then opens the
 * main window on the requested entry, so the pages load data already in the database. The helpers
 * Cards, CardNumbers, OpenDetails and Filter run pending UI jobs before searching the visual tree,
 * so each assertion sees the layout after the previous action. The class sits in the program
 * collection, so it runs one at a time with the other tests that share the user's data folder.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Etsy;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Etsy;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

[Collection(ProgramCollection.Name)]
public sealed class OrdersPageTests
{
    /// <summary>
    /// Three-line shipping address of the paid order. It is put into the receipt JSON through
    /// JsonSerializer.Serialize so that its newlines are escaped, and both the details window and
    /// the clipboard must give it back unchanged.
    /// </summary>
    private const string Address = "Alice Martin\n12 rue des Lilas\n69001 Lyon";

    [AvaloniaFact]
    public async Task Orders_page_shows_the_stored_receipts_with_filters_figures_paging_and_the_details_window()
    {
        // OpenAsync returns once the receipts are stored and the orders entry is open; the service
        // provider is not needed here.
        var (_, window, main) = await OpenAsync("Commandes");
        var orders = Assert.IsType<OrdersViewModel>(main.CurrentPage);
        await orders.Initialization;
        // Awaiting Initialization waits for the page's load; RunJobs then lets the bindings push
        // the loaded figures into the controls before Shows reads them.
        Dispatcher.UIThread.RunJobs();

        // Today's figures: two orders, three items, 62.50 EUR; the old ones count over the whole period.
        Assert.Equal((2, 3), (orders.OrdersInRange, orders.ItemsSoldInRange));
        // N2 in the current culture makes the expected text match the machine's decimal separator.
        // 62.50 is the 42.50 paid order plus the 20 shipped one.
        Assert.True(Shows(window, 62.5m.ToString("N2", CultureInfo.CurrentCulture) + " EUR") && Shows(window, "Commandes · Aujourd’hui"));
        // The page holds several ComboBoxes, so the range box is found by its ItemsSource being
        // the DateRanges list. Setting SelectedItem acts like a user's choice.
        var range = window.GetVisualDescendants().OfType<ComboBox>().Single(c => ReferenceEquals(c.ItemsSource, orders.DateRanges));
        range.SelectedItem = "Toute la période";
        // Over the whole period the cancelled receipts count too: 2 of today, 1 from 400 days ago
        // and 99 cancelled give 102 orders. Items reach 103 because the paid order of today has
        // two lines.
        Assert.Equal((102, 103), (orders.OrdersInRange, orders.ItemsSoldInRange));
        Assert.True(Shows(window, "Commandes · Toute la période"));

        // One page of 100 cards, the newest first, then "load more".
        Assert.Equal(100, Cards(window).Count);
        // #1002 comes first because its creation time is one second after #1001's.
        Assert.Equal(["#1002", "#1001"], CardNumbers(window).Take(2));
        // Only 100 of the 102 cards are built; the load-more label names the 2 that remain, and
        // one click shows them all.
        Assert.True(Shows(window, "100 sur 102 commande(s) affichée(s)"));
        Click(Button(window, "Afficher 2 commande(s) de plus"));
        Assert.Equal(102, Cards(window).Count);

        // Without an Etsy session the sync asks to connect the shop first.
        Click(Button(window, "Synchroniser les commandes"));
        // The seeded shop has no Etsy session. Awaiting the async command's ExecutionTask ensures
        // the status message is set before Shows looks for it.
        await orders.SynchronizeCommand.ExecutionTask!;
        Assert.True(Shows(window, "Connectez d’abord votre boutique Etsy depuis Synchronisation."));

        // The details window of a card: buyer, items with options and personalisation, messages; copy puts them on the clipboard.
        Click(Filter(window, "PREPARE"));
        // PREPARE leaves only #1001 of the stored receipts; #900 is also paid but carries a
        // shipping date.
        Assert.Equal(["#1001"], CardNumbers(window));
        var details = OpenDetails(window);
        foreach (var text in new[] { "Commande #1001", "Alice Martin", "alice@exemple.fr", "Bougie lavande", "Couleur : Bleu",
                     "Léa", "Carte", Address, "Merci !", "Joyeux anniversaire" })
            Assert.True(Shows(details, text), text);
        // Finds the details card titled with the given text that holds exactly one button,
        // skipping cards with several buttons or none. It clicks that copy button and waits for
        // the status message. It then clears the message and returns the clipboard text.
        async Task<string?> CopyFrom(string title)
        {
            var block = details.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("moduleCard")
                && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == title) && b.GetLogicalDescendants().OfType<Button>().Count() == 1);
            Click(block.GetLogicalDescendants().OfType<Button>().Single());
            await Until(() => orders.StatusMessage == "Copié dans le presse-papiers.");
            // Without this reset, the next call's Until would pass at once on the old message.
            orders.StatusMessage = "";
            return await details.Clipboard!.TryGetTextAsync();
        }
        Assert.Equal(Address, await CopyFrom("Adresse de livraison"));
        Assert.Equal("Merci !", await CopyFrom("Message de l’acheteur"));
        Assert.Equal("Joyeux anniversaire", await CopyFrom("Message cadeau"));
        details.Close();

        // Shipped orders, oldest first; the details show the tracking.
        Click(Filter(window, "SHIPPED"));
        // SHIPPED keeps the two receipts with a shipping date, still newest first.
        Assert.Equal(["#1002", "#900"], CardNumbers(window));
        window.GetVisualDescendants().OfType<ComboBox>().Single(c => ReferenceEquals(c.ItemsSource, orders.SortOptions))
            .SelectedItem = "Plus anciennes d’abord";
        Assert.Equal(["#900", "#1002"], CardNumbers(window));
        // After the oldest-first sort, index 1 is #1002, the receipt with a carrier and tracking
        // code.
        details = OpenDetails(window, 1);
        Assert.True(Shows(details, "Colissimo · 6A0123456789"));
        details.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Customers_page_lists_the_buyers_of_the_stored_orders_and_saves_a_note()
    {
        var (services, window, main) = await OpenAsync("Clients");
        var customers = Assert.IsType<CustomersViewModel>(main.CurrentPage);
        // Customers load asynchronously. Until runs UI jobs for up to 5 s until both buyers of the
        // three receipts with a buyer are listed; the 99 cancelled receipts have no buyer.
        await Until(() => customers.Customers.Count == 2);
        Dispatcher.UIThread.RunJobs();
        // The buyer with two receipts comes first, with the count summed over both of them.
        Assert.Equal([("Alice Martin", 2), ("Bob", 1)], customers.Customers.Select(c => (c.DisplayName, c.TotalOrders)));
        Assert.True(Shows(window, "Alice Martin") && Shows(window, "Bob"));

        var alice = customers.Customers[0];
        // The note box and save button are told apart from the other rows' controls by having the
        // first customer as their DataContext.
        window.GetVisualDescendants().OfType<TextBox>().Single(b => b.DataContext == alice).Text = "Préfère Colissimo";
        Click(window.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == alice && b.Content as string == "Enregistrer les notes"));
        await Until(() => customers.StatusMessage == "Notes enregistrées pour « Alice Martin ».");

        // Reading the note back through ICustomerRepository shows it reached the database, not
        // only the view model.
        Assert.Equal("Préfère Colissimo", (await services.GetRequiredService<ICustomerRepository>().GetByIdAsync(alice.Id))!.PrivateNotes);
        // Switching to the orders entry and back reopens the customers page; its first customer
        // must show the saved note.
        main.SelectedItem = main.NavigationItems.Single(n => n.Title == "Commandes");
        main.SelectedItem = main.NavigationItems.Single(n => n.Title == "Clients");
        var reopened = Assert.IsType<CustomersViewModel>(main.CurrentPage);
        await Until(() => reopened.Customers.Count == 2);
        Assert.Equal("Préfère Colissimo", reopened.Customers[0].Notes);
        window.Close();
    }

    /// <summary>
    /// The program behind the licence, with an active Etsy shop whose receipts the order sync stored:
    /// two of today (Alice's to prepare, Bob's shipped), one of Alice's from last year, 99 cancelled ones without buyer.
    /// </summary>
    private static async Task<(IServiceProvider, MainWindow, MainViewModel)> OpenAsync(string page)
    {
        // The shop gets Etsy id 4242, the ShopId every receipt below carries.
        var services = ProgramHost.Create(db => db.Shops.Add(new Shop { EtsyShopId = 4242, ShopName = "Atelier Lune", Currency = "EUR" }));
        // The first two receipts use the current time so they fall in the today range. The others
        // are set 400 days back and 501 to 599 days back.
        var today = DateTimeOffset.Now;
        // In this raw string single braces are JSON and double braces hold C# values. The O format
        // writes round-trip timestamps. string.Concat appends the 99 cancelled receipts, each
        // starting with a comma and carrying no buyer.
        var receipts = $$"""
            [{"RemoteId":1001,"ShopId":4242,"Status":"paid","TotalAmount":42.5,"Currency":"EUR","BuyerUserId":7,"BuyerName":"Alice Martin",
              "UpdatedAt":"{{today:O}}","CreatedAt":"{{today:O}}","IsPaid":true,"BuyerEmail":"alice@exemple.fr",
              "ShippingAddress":{{JsonSerializer.Serialize(Address)}},"BuyerMessage":"Merci !","GiftMessage":"Joyeux anniversaire",
              "Items":[{"ListingId":null,"Title":"Bougie lavande","Quantity":1,"UnitPrice":30,"Options":"Couleur : Bleu","Personalization":"Léa"},
                       {"ListingId":null,"Title":"Carte","Quantity":1,"UnitPrice":12.5,"Options":"","Personalization":""}]},
             {"RemoteId":1002,"ShopId":4242,"Status":"completed","TotalAmount":20,"Currency":"EUR","BuyerUserId":8,"BuyerName":"Bob",
              "UpdatedAt":"{{today:O}}","CreatedAt":"{{today.AddSeconds(1):O}}","IsPaid":true,"ShippedAt":"{{today:O}}","CarrierName":"Colissimo",
              "TrackingCode":"6A0123456789","Items":[{"ListingId":null,"Title":"Mug","Quantity":1,"UnitPrice":20,"Options":"","Personalization":""}]},
             {"RemoteId":900,"ShopId":4242,"Status":"paid","TotalAmount":15,"Currency":"EUR","BuyerUserId":7,"BuyerName":"Alice Martin",
              "UpdatedAt":"{{today.AddDays(-400):O}}","CreatedAt":"{{today.AddDays(-400):O}}","IsPaid":true,"ShippedAt":"{{today.AddDays(-399):O}}",
              "Items":[{"ListingId":null,"Title":"Mug","Quantity":1,"UnitPrice":15,"Options":"","Personalization":""}]}
            {{string.Concat(Enumerable.Range(1, 99).Select(i => $$""",{"RemoteId":{{i}},"ShopId":4242,"Status":"canceled","TotalAmount":0,"Currency":"EUR","IsCanceled":true,"CreatedAt":"{{today.AddDays(-500 - i):O}}","Items":[{"ListingId":null,"Title":"Mug","Quantity":1,"UnitPrice":15}]}"""))}}]
            """;
        // The deserialised receipts are stored through ApplyAsync directly, so no request to Etsy
        // is made.
        await services.GetRequiredService<EtsyOrderSync>()
            .ApplyAsync(new EtsyShopData(4242, "Atelier Lune", "EUR"), JsonSerializer.Deserialize<List<EtsyOrderData>>(receipts)!);

        var (window, main) = ProgramHost.Open(services, page);
        return (services, window, main);
    }

    private static List<Border> Cards(Window window)
    {
        // Runs pending jobs first so cards created by the last action exist. A card is a
        // moduleCard Border whose DataContext is an order row.
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<Border>().Where(b => b.DataContext is OrderRowVm && b.Classes.Contains("moduleCard")).ToList();
    }

    /// <summary>
    /// A card's number is its first TextBlock starting with '#'; the == true test skips blocks with
    /// null text.
    /// </summary>
    private static List<string?> CardNumbers(Window window) =>
        Cards(window).Select(c => c.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text?.StartsWith('#') == true).Text).ToList();

    /// <summary>
    /// Expects exactly one owned window after the click, so callers close each details window
    /// before opening another.
    /// </summary>
    private static OrderDetailsWindow OpenDetails(MainWindow window, int card = 0)
    {
        Click(Cards(window)[card].GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Détails"));
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<OrderDetailsWindow>(Assert.Single(window.OwnedWindows));
    }

    /// <summary>
    /// Status filters are found by their CommandParameter string, not by their label.
    /// </summary>
    private static Button Filter(Window window, string status) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => b.CommandParameter as string == status);
}
