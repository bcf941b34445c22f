/*
 * Checks the shell of the running program. The dashboard figures over a seeded shop must be right,
 * every selectable navigation entry must show its page, and the licence window must report a
 * failed server for each action. Every interface text reachable through the pages must have an
 * entry in all six language catalogues. The window tests build the program's own provider through
 * ProgramHost and run in its collection. The licence test builds a LicenseEngine directly, over an
 * UnreachableLicenseServer handler and an in-memory store. The last test needs no window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using System.Text.RegularExpressions;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Infrastructure.Licensing;
using MiroRix.Tests.Infrastructure;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

[Collection(ProgramCollection.Name)]
public sealed class ShellTests
{
    /// <summary>
    /// Expected after both the activation and the trial attempt.
    /// </summary>
    private const string Unreachable = "Impossible de contacter le serveur de licences. Vérifiez votre connexion et réessayez.";

    [AvaloniaFact]
    public void Main_window_behind_the_licence_shows_the_dashboard_figures_and_each_entry_opens_its_page()
    {
        var (window, vm) = ProgramHost.Open(ProgramHost.Create(db =>
        {
            // The listing is kept in a variable because AddShop's save gives it the Id the image
            // and the version then point to.
            var candle = new Listing { Title = "Bougie parfumée à la lavande", Quantity = 10, SeoScore = 90, Currency = "EUR" };
            var shop = ProgramHost.AddShop(db, candle, new Listing { Title = "Mug", Quantity = 2, SeoScore = 70, Currency = "EUR" },
                new Listing { Title = "Coussin", Quantity = 0, Currency = "EUR" });
            db.ListingImages.Add(new ListingImage { ListingId = candle.Id, ShopId = shop.Id, Url = "https://img.example/bougie.jpg" });
            db.ListingVersions.Add(new ListingVersion { ListingId = candle.Id, FieldName = "Titre", ChangeSource = "manuel" });
        }));

        var dashboard = Assert.IsType<DashboardViewModel>(vm.CurrentPage);
        // Scores 90 and 70 give one good and one medium score. The listing without a score counts
        // as no low one, and the average 80 is (90 + 70) / 2.
        Assert.Equal((3, 1, 1, 0, "80 / 100"), (dashboard.ListingsCount, dashboard.GoodScoreCount, dashboard.MediumScoreCount,
            dashboard.LowScoreCount, dashboard.AverageScoreDisplay));
        // The zero-stock listing leads the priorities, followed by the one with 2 in stock.
        Assert.Equal(["Coussin", "Mug"], dashboard.Priorities.Take(2).Select(p => p.Title));
        foreach (var text in new[] { "Atelier Lune", "80 / 100", "2 en stock · 1 en rupture · 1 à stock faible", "Titre modifié · manuel" })
            Assert.True(Shows(window, text), text);

        // Navigation is the window's only ListBox; selecting through it takes the same path as a
        // user's click.
        var navigation = window.GetVisualDescendants().OfType<ListBox>().Single();
        var opened = new List<string>();
        foreach (var entry in vm.NavigationItems.Where(n => n.IsSelectable))
        {
            navigation.SelectedItem = entry;
            Dispatcher.UIThread.RunJobs();
            var page = vm.CurrentPage!;
            // The host is the ContentControl whose Content is the page view model itself.
            var host = window.GetVisualDescendants().OfType<ContentControl>().Single(c => ReferenceEquals(c.Content, page));
            // A page whose view waits for its issue shows the locator's placeholder.
            Assert.True(host.Presenter!.Child is PlaceholderView || host.Presenter.Child!.DataContext == page, page.GetType().Name);
            opened.Add(page.GetType().Name);
        }
        // Three entries open a ListingsViewModel, so it appears three times, in the order of
        // NavigationItems.
        Assert.Equal(["DashboardViewModel", "ListingsViewModel", "ListingsViewModel", "ListingsViewModel", "OrdersViewModel",
            "CustomersViewModel", "KeywordLibraryViewModel", "TemplatesViewModel", "CompetitorsViewModel", "AiAssistantViewModel", "ShopPlannerViewModel", "PriceCalculatorViewModel", "ProfitabilityViewModel",
            "VariantTrackingViewModel", "PhotosViewModel", "VideosViewModel", "ShopConnectionViewModel",
            "HistoryViewModel", "SettingsViewModel"], opened);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Licence_window_reports_each_answer_of_an_unreachable_server_and_quit_closes_it()
    {
        // No request can succeed, so every action must end on the unreachable-server message.
        var engine = new LicenseEngine(new HttpClient(new UnreachableLicenseServer()), new MemoryLicenseStore());
        var vm = new LicenseWelcomeViewModel(engine);
        var window = new LicenseWelcomeWindow { DataContext = vm };
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        // With both boxes empty, the first click stops at the check on e-mail and key.
        Click(Button(window, "Activer"));
        Assert.True(Shows(window, "Renseignez votre e-mail et votre clé de licence."));

        Box(window, "vous@exemple.com").Text = "vendeuse@exemple.fr";
        Box(window, "XXXX-XXXX-XXXX-XXXX").Text = "ABCD-EFGH-IJKL-MNOP";
        Click(Button(window, "Activer"));
        await vm.ActivateCommand.ExecutionTask!;
        Assert.True(Shows(window, Unreachable));
        // A failed activation leaves the licence inactive and the window open.
        Assert.False(engine.Current.IsActive);
        Assert.False(closed);

        // Clearing the status makes the next check see a message set by the trial attempt.
        vm.Status = "";
        Click(Button(window, "Essayer gratuitement 7 jours"));
        await vm.StartTrialCommand.ExecutionTask!;
        Assert.True(Shows(window, Unreachable));

        // Recovery goes through SettingsViewModel over a throwaway database. Even with the server
        // unreachable, it expects the neutral message that does not say whether the address has a
        // licence.
        using var database = new TestDatabase();
        var settings = new SettingsViewModel(new AppSettingRepository(database.Factory), license: engine) { RecoverEmail = "vendeuse@exemple.fr" };
        await settings.RecoverLicenseCommand.ExecuteAsync(null);
        Assert.Equal("Si cette adresse est associée à une licence, vous allez recevoir un e-mail avec votre clé.", settings.LicenseStatusMessage);

        Click(Button(window, "Quitter"));
        Assert.True(closed);
    }

    // What the first commit shows without UiText stays as written: the feedback library's button, texts written in the
    // views, raw values of the lists.
    private static readonly string[] ShownAsWritten = ["Votre avis", "Tout", "WebP", "Français",
        "Associer cet appareil", "Associer cet appareil sans nouvelle autorisation Etsy", "Code affiché sur votre appareil déjà connecté",
        "Recette nette : 0.00 € · Coûts saisis : 0.00 € · Résultat : 0.00 €"];

    [AvaloniaFact]
    public void Every_text_the_pages_show_through_UiText_has_its_entry_in_the_six_catalogs()
    {
        var french = UiText.GetCatalog("fr");
        // Each catalogue must hold exactly the French key set, compared after sorting.
        Assert.All(UiText.Languages, l => Assert.Equal(french.Keys.Order(), UiText.GetCatalog(l.Code).Keys.Order()));

        var (window, vm) = ProgramHost.Open(ProgramHost.Create());
        var navigation = window.GetVisualDescendants().OfType<ListBox>().Single();
        // A text counts as missing when it is a visible TextBlock outside listing rows and
        // calendars, has three letters in a row, and is not a link, a path, today's long date or
        // an entry of ShownAsWritten. It must also be no French catalogue value and come back
        // unchanged from Translate in every language. The set lists each missing text once across
        // all pages.
        var missing = new HashSet<string>();
        foreach (var entry in vm.NavigationItems.Where(n => n.IsSelectable))
        {
            navigation.SelectedItem = entry;
            Dispatcher.UIThread.RunJobs();
            // Layout runs so that IsEffectivelyVisible reflects the newly opened page.
            window.UpdateLayout();
            // The training catalogue's listings and the dates are data, not interface.
            missing.UnionWith(window.GetVisualDescendants().OfType<TextBlock>()
                .Where(t => t.IsEffectivelyVisible && t.DataContext is not ListingRowVm && t.FindAncestorOfType<Calendar>() is null)
                .Select(t => t.Text ?? "")
                .Where(t => Regex.IsMatch(t, "[A-Za-zÀ-ÿ]{3}") && !t.Contains("://") && !t.StartsWith('/') && t != DateTime.Now.ToString("D") && !ShownAsWritten.Contains(t))
                .Where(t => !french.Values.Contains(t) && UiText.Languages.All(l => UiText.Translate(t, l.Code) == t)));
        }
        Assert.Empty(missing);
        window.Close();
    }

    [Fact]
    public void UiText_gives_a_key_in_each_language_and_translates_a_french_message_with_values()
    {
        // The same key must give six different words, one per language in the order of
        // UiText.Languages.
        Assert.Equal(["Paramètres", "Settings", "Einstellungen", "Ajustes", "Impostazioni", "Definições"],
            UiText.Languages.Select(l => UiText.Get("m01923df7a446c42f", l.Code)));
        // The French message is matched with its numbers, and those numbers are carried into the
        // English sentence.
        Assert.Equal("Sync complete: 3 order(s) read, 1 added, 2 updated.",
            UiText.Translate("Synchronisation terminée : 3 commande(s) lue(s), 1 ajoutée(s), 2 mise(s) à jour.", "en"));
        // Text without a catalogue entry comes back as it is.
        Assert.Equal("Mug", UiText.Translate("Mug", "de"));
    }
}
