/*
 * Exercises the listings page of the desktop program in a headless window. Each test seeds a
 * database through ProgramHost.Create, opens the main window on a navigation entry, then drives
 * ListingsViewModel through its commands, its properties and the rendered grid. Texts, Titles and
 * Rows read back what the window and the page currently show; Texts drains the dispatcher and
 * updates layout first, so the bound text is current. Commands that show a confirmation dialog are
 * started, confirmed with Confirm, and only then awaited.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

[Collection(ProgramCollection.Name)]
public sealed class ListingsPageTests
{
    [AvaloniaFact]
    public async Task Csv_page_imports_a_file_shows_rows_and_scores_filters_exports_and_the_export_imports_back()
    {
        // SaveChanges gives the shop its key before the listing refers to it.
        var services = ProgramHost.Create(db =>
        {
            var shop = new Shop { ShopName = "Ma boutique (import CSV)", Currency = "EUR" };
            db.Shops.Add(shop);
            db.SaveChanges();
            db.Listings.Add(new Listing { ShopId = shop.Id, Title = "Bougie seule", Currency = "EUR", Quantity = 3, State = "draft", ExternalReference = "BS-00" });
        });
        // The Etsy page is opened first; its localized text and button, looked up by UiText keys,
        // lead to the shop connection page.
        var (window, main) = ProgramHost.Open(services, "Annonces Etsy");
        await Until(() => Texts(window).Contains(UiText.Get("m54cf380dbd092533")));
        Click(window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == UiText.Get("mce02206e1d2e991a")));
        Assert.IsType<ShopConnectionViewModel>(main.CurrentPage);

        // The page of the « Annonces CSV » entry, with the file picker the test hands in.
        var picker = new TestFilePicker();
        // ActivatorUtilities takes the test picker as an explicit argument and resolves the other
        // constructor parameters from the services.
        var page = ActivatorUtilities.CreateInstance<ListingsViewModel>(services, picker);
        // This switches the page to the CSV catalogue, which shows the seeded Bougie seule.
        page.ConfigureCatalog(ListingCatalog.Csv);
        main.CurrentPage = page;
        await Until(() => Texts(window).Contains("Bougie seule"));

        // The file has French headers and two rows. The candle has 13 tags and one image URL; the
        // mug has a quantity of 0 and no tags. With Bougie seule, the catalogue then holds three
        // listings.
        picker.OpenPath = Write("""
            TITRE,DESCRIPTION,PRIX,CODE_DEVISE,QUANTITÉ,TAGS,RÉFÉRENCE,IMAGE 1
            Bougie parfumée lavande artisanale,"Bougie en cire de soja, parfum lavande.",18.50,EUR,12,"bougie,lavande,cire de soja,bougie parfumée,fait main,cadeau,déco,maison,zen,relaxation,naturel,artisanal,aromathérapie",BG-01,https://i.etsystatic.com/1/bougie.jpg
            Mug céramique,Mug.,9.00,EUR,0,,MG-02,
            """);
        await page.ImportCsvCommand.ExecuteAsync(null);
        // Only the two rows from the file are counted; the listing that was already seeded is not
        // reported.
        Assert.Equal("2 annonce(s) importée(s) avec succès.", page.StatusMessage);
        var candle = page.Listings.Single(r => r.Title == "Bougie parfumée lavande artisanale");
        var shown = Texts(window);
        // The price is shown with two decimals and its currency, and the mug's zero quantity is
        // shown as Rupture.
        Assert.Contains("18.50 EUR", shown);
        Assert.Contains(candle.ScoreDisplay, shown);
        Assert.Contains(candle.QualityScoreDisplay, shown);
        Assert.Contains("Rupture", shown);

        // Search ignores case, so mug finds Mug céramique. Each filter below is reset before the
        // next one, so each result reflects a single filter.
        page.SearchText = "mug";
        Assert.Equal(["Mug céramique"], Titles(page));
        page.ResetFiltersCommand.Execute(null);
        // Brouillon keeps only the listing whose State is draft.
        page.StatusSelection = "Brouillon";
        Assert.Equal(["Bougie seule"], Titles(page));
        page.ResetFiltersCommand.Execute(null);
        page.ScoreFilterValue = ScoreFilter.Low;
        Assert.Equal(["Mug céramique"], Titles(page));
        page.ResetFiltersCommand.Execute(null);
        // The candle, with its 13 tags, is excluded by the missing-tags filter.
        page.ShowAttentionCommand.Execute(ListingAttentionFilter.MissingTags);
        Assert.DoesNotContain("Bougie parfumée lavande artisanale", Titles(page));
        page.ResetFiltersCommand.Execute(null);
        // Two rows per page over three listings gives two pages, and the first page shows two
        // rows.
        page.PageSize = 2;
        Assert.Equal(("1 / 2", 2), (page.PageDisplay, page.Listings.Count));
        page.PageSize = 0;

        page.ShowThumbnailViewCommand.Execute(null);
        Assert.Contains("Mug céramique", Texts(window));
        // The thumbnail view still shows titles but hides the grid.
        Assert.False(window.GetVisualDescendants().OfType<DataGrid>().Single().IsEffectivelyVisible);
        page.ShowListViewCommand.Execute(null);

        // Selecting a row loads its SEO checklist and media gallery asynchronously, hence the
        // wait.
        page.SelectedRow = page.Listings.Single(r => r.Title == candle.Title);
        await Until(() => page.SeoChecklist.Count > 0 && page.MediaGallery is not null);
        shown = Texts(window);
        Assert.Contains(page.SeoChecklistSummary, shown);
        Assert.Contains(page.SeoChecklist[0].Label, shown);
        Assert.Contains("lavande", shown);
        // The one image URL in the CSV gives one imported photo out of 20.
        Assert.Contains("Photos (1/20) · importées", shown);

        // The export goes next to the imported file, in the same temporary directory.
        picker.SavePath = Path.Combine(Path.GetDirectoryName(picker.OpenPath)!, "annonces-seo-studio.csv");
        await page.ExportCsvCommand.ExecuteAsync(null);
        // Rows is sorted by title, so the snapshot can be compared whatever the list order.
        var before = Rows(page);
        page.SelectedRow = null;
        // Deleting the catalogue empties the list. Re-importing the export must then bring back
        // the same title, price, quantity, reference and tag count for every row.
        var deleting = page.DeleteCsvCatalogCommand.ExecuteAsync(null);
        Confirm(window);
        await deleting;
        Assert.Empty(page.Listings);
        picker.OpenPath = picker.SavePath;
        await page.ImportCsvCommand.ExecuteAsync(null);
        Assert.Equal(before, Rows(page));

        // A file with English headers fails on the missing TITRE column and leaves all three
        // listings in place.
        picker.OpenPath = Write("TITLE,PRICE\nMug,9.00\n");
        await page.ImportCsvCommand.ExecuteAsync(null);
        Assert.StartsWith("Échec de l'import : Colonne TITRE introuvable", page.StatusMessage);
        Assert.Equal(3, page.TotalCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Csv_page_duplicates_deletes_and_creates_listings_opens_the_editors_and_its_catalogue_deletion_keeps_the_etsy_shop()
    {
        // There is one CSV shop and one Etsy shop; the candle is saved before its version so that
        // the version can refer to its key.
        var services = ProgramHost.Create(db =>
        {
            var csv = new Shop { ShopName = "Ma boutique (import CSV)", Currency = "EUR" };
            var etsy = new Shop { ShopName = "Atelier Lune", EtsyShopId = 4242, Currency = "EUR" };
            db.Shops.AddRange(csv, etsy);
            db.SaveChanges();
            var candle = new Listing { ShopId = csv.Id, Title = "Bougie", Currency = "EUR", Quantity = 3 };
            db.Listings.Add(candle);
            db.SaveChanges();
            db.ListingVersions.Add(new ListingVersion { ListingId = candle.Id, FieldName = "Titre", OldValue = "Bougie ancienne", ChangeSource = "manuel" });
            // The Etsy listings must survive the CSV catalogue deletion at the end; only one of
            // them is in the Mugs section.
            db.Listings.Add(new Listing { ShopId = etsy.Id, Title = "Mug Etsy", Currency = "EUR", Quantity = 5, State = "active", RemoteId = 777, SectionId = "Mugs" });
            db.Listings.Add(new Listing { ShopId = etsy.Id, Title = "Carte Etsy", Currency = "EUR", Quantity = 5, State = "active", RemoteId = 778 });
        });
        var (window, main) = ProgramHost.Open(services, "Annonces CSV");
        var page = Assert.IsType<ListingsViewModel>(main.CurrentPage);
        var navigator = services.GetRequiredService<AppNavigator>();
        await Until(() => Texts(window).Contains("Bougie"));
        // Only the CSV shop's listing appears on this page.
        Assert.Equal(["Bougie"], Titles(page));

        // ⧉ duplicates the row as Bougie (copie); 🗑 then deletes that copy after confirmation,
        // leaving one listing.
        Click(RowButton(window, "Bougie", "⧉"));
        await Until(() => Titles(page).Contains("Bougie (copie)"));
        Click(RowButton(window, "Bougie (copie)", "🗑"));
        Confirm(window);
        await Until(() => page.Listings.Count == 1);

        page.SelectedRow = page.Listings[0];
        // The history panel shows the seeded version's old value for the selected row.
        page.ToggleHistoryCommand.Execute(null);
        await Until(() => Texts(window).Contains("Bougie ancienne"));
        // The third cell of the row is double-tapped. The tunnel handler is registered with
        // handledEventsToo, so it captures the press from the click. That press is reused to build
        // the DoubleTapped event, which opens the editor.
        var cell = Row(window, "Bougie").GetVisualDescendants().OfType<DataGridCell>().ElementAt(2);
        PointerPressedEventArgs? press = null;
        window.AddHandler(InputElement.PointerPressedEvent, (object? _, PointerPressedEventArgs e) => press = e, RoutingStrategies.Tunnel, true);
        Click(cell);
        cell.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, press!));
        Assert.IsType<ListingEditorViewModel>(main.CurrentPage);
        // Going back replaces the page, so the reference is re-read from CurrentPage each time.
        navigator.GoBackToListings();
        page = (ListingsViewModel)main.CurrentPage!;
        await Until(() => Texts(window).Contains("Bougie"));
        Click(RowButton(window, "Bougie", "✎"));
        Assert.IsType<ListingEditorViewModel>(main.CurrentPage);

        navigator.GoBackToListings();
        page = (ListingsViewModel)main.CurrentPage!;
        await Until(() => Texts(window).Contains("Bougie"));
        // Checking one row and opening the bulk editor passes that single selection along.
        page.Listings[0].IsChecked = true;
        page.OpenBulkEditorCommand.Execute(null);
        Assert.Equal(1, Assert.IsType<BulkEditorViewModel>(main.CurrentPage).SelectedCount);

        navigator.GoBackToListings();
        page = (ListingsViewModel)main.CurrentPage!;
        // A new listing opens straight in the editor and adds a second row to the CSV catalogue.
        await page.NewListingCommand.ExecuteAsync(null);
        Assert.IsType<ListingEditorViewModel>(main.CurrentPage);
        navigator.GoBackToListings();
        page = (ListingsViewModel)main.CurrentPage!;
        await Until(() => page.Listings.Count == 2);
        var deleting = page.DeleteCsvCatalogCommand.ExecuteAsync(null);
        Confirm(window);
        await deleting;
        // Both CSV listings are deleted: the candle and the new one.
        Assert.Equal("2 annonce(s) du catalogue CSV supprimée(s).", page.StatusMessage);

        // The Etsy shop and its two listings remain after the CSV deletion.
        main.SelectedItem = main.NavigationItems.Single(n => n.Title == "Annonces Etsy");
        page = (ListingsViewModel)main.CurrentPage!;
        await Until(() => Texts(window).Contains("Mug Etsy"));
        Assert.Equal(["Carte Etsy", "Mug Etsy"], Titles(page).Order());
        page.SectionSelection = "Mugs";
        // The section filter result is checked only after this refresh has been awaited.
        await page.RefreshTutorialResultsAsync();
        Assert.Equal(["Mug Etsy"], Titles(page));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Custom_period_shows_its_two_dates_and_filters_the_list_by_them()
    {
        // One listing was updated 2 days ago and the other 60 days ago.
        var services = ProgramHost.Create(db => ProgramHost.AddShop(db,
            new Listing { Title = "Bougie récente", Currency = "EUR", UpdatedAt = DateTimeOffset.Now.AddDays(-2) },
            new Listing { Title = "Bougie ancienne", Currency = "EUR", UpdatedAt = DateTimeOffset.Now.AddDays(-60) }));
        var (window, main) = ProgramHost.Open(services, "Annonces CSV");
        var page = Assert.IsType<ListingsViewModel>(main.CurrentPage);
        await Until(() => page.Listings.Count == 2);
        var pickers = window.GetVisualDescendants().OfType<CalendarDatePicker>().ToList();
        // The two date pickers stay hidden until a custom period is chosen.
        Assert.DoesNotContain(pickers, p => p.IsEffectivelyVisible);

        page.Period = "Personnalisée";
        // RunJobs applies the visibility change before it is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.All(pickers, p => Assert.True(p.IsEffectivelyVisible));
        // The range from 70 to 50 days ago contains the 60-day-old listing but not the 2-day-old
        // one.
        pickers[0].SelectedDate = DateTime.Today.AddDays(-70);
        pickers[1].SelectedDate = DateTime.Today.AddDays(-50);
        Assert.Equal(["Bougie ancienne"], Titles(page));
        window.Close();
    }

    /// <summary>
    /// Only visible rows count, and a row is matched by the title of its bound ListingRowVm; Single
    /// fails if two visible rows share that title.
    /// </summary>
    private static DataGridRow Row(Window window, string title) =>
        window.GetVisualDescendants().OfType<DataGridRow>().Single(r => r.IsEffectivelyVisible && (r.DataContext as MiroRix.Desktop.Models.ListingRowVm)?.Title == title);

    private static Button RowButton(Window window, string title, string label) =>
        Row(window, title).GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == label);

    /// <summary>
    /// Titles follows the page's current order, while Rows sorts by title.
    /// </summary>
    private static List<string> Titles(ListingsViewModel page) => page.Listings.Select(r => r.Title).ToList();

    private static List<(string, decimal, int, string, int)> Rows(ListingsViewModel page) =>
        page.Listings.Select(r => (r.Title, r.Price, r.Quantity, r.Reference, r.TagsCount)).OrderBy(r => r.Item1).ToList();

    /// <summary>
    /// RunJobs and UpdateLayout apply pending bindings and layout first; only effectively visible
    /// TextBlocks are then read.
    /// </summary>
    private static List<string?> Texts(Control root)
    {
        Dispatcher.UIThread.RunJobs();
        root.UpdateLayout();
        return root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
    }

    /// <summary>
    /// Each call writes into a new temporary subdirectory, so files never overwrite one another;
    /// the UTF-8 encoding writes a byte order mark.
    /// </summary>
    private static string Write(string content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("mirorix-csv-").FullName, "export.csv");
        File.WriteAllText(path, content, new UTF8Encoding(true));
        return path;
    }
}
