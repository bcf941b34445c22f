/*
 * Exercises three pages of the main window on the real database from ProgramHost. The history test
 * makes two saved edits, checks that the entries are listed newest first with their rendered text,
 * then restores one field and verifies that only that field changes and that the restore itself is
 * logged. The settings test saves the language and the demo preference, and confirms that a fresh
 * view model and the settings store both read them back; it also releases the device and follows
 * the Etsy connection link. The demo test works only on the demo's own five listings, checks its
 * limit, edits through the title tutorial and resets, while the real tables stay empty.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Listings;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.ViewModels;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Database;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

[Collection(ProgramCollection.Name)]
public sealed class HistorySettingsDemoTests
{
    [AvaloniaFact]
    public async Task History_lists_each_change_newest_first_and_restores_an_old_value()
    {
        var listing = new Listing { Title = "Bougie lavande", Description = "", Price = 18m, Quantity = 5, Currency = "EUR" };
        var services = ProgramHost.Create(db => ProgramHost.AddShop(db, listing));
        var id = listing.Id;
        var edit = services.CreateScope().ServiceProvider.GetRequiredService<ListingEditService>();
        // Two saves make two history rows: the first changes the title, the second the price.
        await edit.SaveAsync(id, new ListingUpdateInput("Bougie parfumée à la lavande", "", 18m, 5, [], null));
        await edit.SaveAsync(id, new ListingUpdateInput("Bougie parfumée à la lavande", "", 21m, 5, [], null));

        var (window, vm) = ProgramHost.Open(services, "Historique");
        var history = Assert.IsType<HistoryViewModel>(vm.CurrentPage);
        // Newest first, so the later price change leads; prices are recorded with two decimals,
        // such as 18 → "18.00".
        Assert.Equal([("Prix", "18.00", "21.00"), ("Titre", "Bougie lavande", "Bougie parfumée à la lavande")],
            history.Entries.Select(e => (e.FieldName, e.OldValue, e.NewValue)));
        Assert.True(Shows(window, "Historique"));
        // Each line of an entry is a TextBlock of runs.
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Select(t => string.Join(" ",
            string.Concat(t.Inlines?.OfType<Run>().Select(r => r.Text) ?? []).Split(' ', StringSplitOptions.RemoveEmptyEntries))).ToList();
        Assert.Contains("Bougie parfumée à la lavande — Titre", texts);
        Assert.Contains("Bougie lavande → Bougie parfumée à la lavande", texts);
        // The time is shown in local time with the current culture's "g" format, so this line
        // depends on the test's culture.
        Assert.Contains($"manuel · {history.Entries[1].CreatedAt.LocalDateTime:g}", texts);

        // Picks the restore button whose row is the title change, through its data context.
        var restore = window.GetLogicalDescendants().OfType<Button>().Single(b => b.DataContext is ListingVersionVm { FieldName: "Titre" });
        Click(restore);
        await history.RestoreCommand.ExecutionTask!;
        Dispatcher.UIThread.RunJobs();

        using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // Restoring the title brings back "Bougie lavande" and leaves the later price of 21 as it
        // is, so only that field is restored.
        Assert.Equal(("Bougie lavande", 21m), db.Listings.Select(l => ValueTuple.Create(l.Title, l.Price)).Single());
        // The restore is itself logged as a new newest entry with its own change source.
        Assert.Equal(("Titre", "restauration-historique"), (history.Entries[0].FieldName, history.Entries[0].ChangeSource));
        Assert.True(Shows(window, "« Titre » restauré pour Bougie parfumée à la lavande."));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_save_the_language_and_the_demo_preference_and_open_the_etsy_connection()
    {
        var services = ProgramHost.Create();
        var (window, vm) = ProgramHost.Open(services, "Paramètres");
        var settings = Assert.IsType<SettingsViewModel>(vm.CurrentPage);
        Assert.True(Shows(window, "Aucune licence active"));

        // Selects German in the only combo box on the page, then saves through the button.
        window.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem = settings.Languages.Single(l => l.Code == "de");
        Click(Button(window, "Enregistrer la langue"));
        await settings.SaveLanguageCommand.ExecutionTask!;
        Assert.True(Shows(window, "Langue enregistrée. Fermez puis rouvrez l’application pour appliquer ce choix. Vos annonces restent inchangées."));
        // The demo checkbox has no save button; ticking it saves at once, and running jobs lets
        // that save finish.
        window.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shows(window, "Préférence enregistrée."));

        // A view model from a new scope reads the stored values, proving both choices were
        // persisted and not only held in memory.
        var reopened = services.CreateScope().ServiceProvider.GetRequiredService<SettingsViewModel>();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("de", true), (reopened.SelectedLanguage.Code, reopened.DemoMode));
        var stored = services.CreateScope().ServiceProvider.GetRequiredService<IAppSettingRepository>();
        Assert.Equal("de", await stored.GetAsync("ui_language"));

        await settings.ReleaseThisDeviceCommand.ExecuteAsync(null);
        Assert.True(Shows(window, "Cet appareil a été libéré auprès du serveur de licences. Redémarrez l'application pour en activer une nouvelle."));

        Click(Button(window, "Configurer la connexion Etsy"));
        // The link navigates the main window to the synchronisation item and its connection page.
        Assert.Equal("Synchronisation", vm.SelectedItem?.Title);
        Assert.IsType<ShopConnectionViewModel>(vm.CurrentPage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Demo_trains_on_its_own_catalogue_stops_at_its_limit_and_resets_without_touching_the_real_one()
    {
        var services = ProgramHost.Create();
        var (window, vm) = ProgramHost.Open(services, "Démo / entraînement");
        var demo = Assert.IsType<ListingsViewModel>(vm.CurrentPage);
        // The demo catalogue starts full at its limit of five listings.
        Assert.Equal(5, demo.Listings.Count);

        await demo.NewListingCommand.ExecuteAsync(null);
        // Creating and duplicating are both refused at the limit, each with its own message.
        Assert.Equal("La démo contient au maximum 5 annonces. Réinitialisez-la pour recommencer.", demo.StatusMessage);
        await demo.DuplicateListingCommand.ExecuteAsync(demo.Listings[0]);
        Assert.Equal("La démo contient au maximum 5 annonces.", demo.StatusMessage);

        // The repeated-title card opens the title tutorial on the demo's candle.
        demo.ShowAttentionCommand.Execute(ListingAttentionFilter.RepeatedTitles);
        demo.EditListingCommand.Execute(Assert.Single(demo.Listings));
        Dispatcher.UIThread.RunJobs();
        var editor = Assert.IsType<ListingEditorViewModel>(vm.CurrentPage);
        Assert.True(editor.IsDemoMode && editor.IsTitleTutorialOpen);
        Assert.Equal("Bougie bougie parfumée bougie lavande bougie artisanale", editor.EditTitle);
        editor.EditTitle = "Bougie parfumée à la lavande, artisanale en cire de soja";
        await editor.SaveCommand.ExecuteAsync(null);

        editor.CancelCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(demo, vm.CurrentPage);
        // After the title is fixed the filter, still active, matches nothing; clearing it shows
        // the saved title.
        Assert.Empty(demo.Listings);
        demo.ResetFiltersCommand.Execute(null);
        Assert.Contains(demo.Listings, r => r.Title == "Bougie parfumée à la lavande, artisanale en cire de soja");
        using (var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
            Assert.False(db.Listings.Any() || db.ListingVersions.Any());

        // Reset restores the original repeated title and drops the edited one.
        await demo.ResetDemoCommand.ExecuteAsync(null);
        Assert.Equal("Les annonces de démonstration ont été restaurées.", demo.StatusMessage);
        Assert.Contains(demo.Listings, r => r.Title == "Bougie bougie parfumée bougie lavande bougie artisanale");
        Assert.DoesNotContain(demo.Listings, r => r.Title.StartsWith("Bougie parfumée", StringComparison.Ordinal));
        window.Close();
    }
}
