/*
 * Exercises the bulk editor and the template page through the real main window and database from
 * ProgramHost. The bulk test opens the editor from a two-listing selection out of three, checks
 * that an action with no value is refused, previews a title replacement, then applies a fixed
 * price change. After that it reads the database for new prices, history rows and recomputed
 * scores. The template test saves, edits and deletes one template through the page's text boxes
 * and commands, and reads the table after each step. Both tests depend on the order of the visible
 * text boxes in their views.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Listings;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Infrastructure.Database;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

[Collection(ProgramCollection.Name)]
public sealed class BulkEditorAndTemplatesTests
{
    [AvaloniaFact]
    public async Task Bulk_editor_opened_from_the_listings_previews_applies_to_the_selection_and_goes_back()
    {
        var listings = new[] { ("Mug en grès", 12.50m), ("Bol en grès", 8m), ("Coussin", 20m) }
            .Select(l => new Listing { Title = l.Item1, Price = l.Item2, Currency = "EUR" }).ToArray();
        var services = ProgramHost.Create(db =>
        {
            ProgramHost.AddShop(db, listings);
            db.ListingTags.AddRange(listings.Select(l => new ListingTag { ListingId = l.Id, Value = "fait main" }));
        });
        var (window, vm) = ProgramHost.Open(services, "Annonces CSV");
        services.GetRequiredService<AppNavigator>().OpenBulkEditor([listings[0].Id, listings[1].Id]);
        var bulk = Assert.IsType<BulkEditorViewModel>(vm.CurrentPage);
        await Until(() => bulk.Rows.Count == 3);
        Assert.Equal([true, true, false], bulk.Rows.OrderBy(r => r.Row.Id).Select(r => r.IsSelected));
        Assert.True(Shows(window, "Mug en grès"));

        // An action without its value is refused, naming the field.
        Click(Button(window, "Prévisualiser"));
        await bulk.PreviewCommand.ExecutionTask!;
        Assert.True(Shows(window, "Renseignez « Tag à ajouter »."));

        bulk.SelectedAction = bulk.Actions.Single(a => a.Type == BulkActionType.ReplaceInTitle);
        Dispatcher.UIThread.RunJobs();
        // Only visible boxes are kept; for the title replacement action the first is the text to
        // find and the second its replacement.
        var boxes = window.GetVisualDescendants().OfType<BulkEditorView>().Single().GetVisualDescendants().OfType<TextBox>()
            .Where(b => b.IsEffectivelyVisible).ToList();
        (boxes[0].Text, boxes[1].Text) = ("grès", "porcelaine");
        await bulk.PreviewCommand.ExecuteAsync(null);
        // Only the two selected listings appear, and "Bol" comes before "Mug" although Mug has the
        // lower id, so this also fixes the preview's ordering.
        Assert.Equal([("Bol en grès", "Bol en porcelaine"), ("Mug en grès", "Mug en porcelaine")],
            bulk.Preview.Select(p => (p.CurrentValue, p.NewValue)));

        bulk.SelectedAction = bulk.Actions.Single(a => a.Type == BulkActionType.PriceChangeFixed);
        Dispatcher.UIThread.RunJobs();
        // A fixed change of 2.5 adds to each selected price: 12.50 becomes 15 and 8 becomes 10.5,
        // while the unselected 20 stays.
        window.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 2.5m;
        Click(Button(window, "Appliquer aux annonces sélectionnées"));
        await bulk.ApplyCommand.ExecutionTask!;
        Assert.Equal("2 annonce(s) modifiée(s). Chaque changement est tracé dans l'historique.", bulk.StatusMessage);
        using (var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
        {
            Assert.Equal([15m, 10.5m, 20m], db.Listings.OrderBy(l => l.Id).Select(l => l.Price).ToList());
            // Each changed listing gets exactly one price history row tagged with the bulk editor
            // as its source.
            Assert.Equal(2, db.ListingVersions.Count(v => v.FieldName == "Prix" && v.ChangeSource == "bulk-editor"));
            // Only the edited listings get an SEO score, so applying a bulk action also recomputes
            // the score of what it touched.
            Assert.Equal([true, true, false], db.Listings.OrderBy(l => l.Id).Select(l => l.SeoScore != null).ToList());
        }

        Click(Button(window, "Retour aux annonces"));
        Assert.IsType<ListingsViewModel>(vm.CurrentPage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Templates_are_created_edited_and_deleted_in_the_database_and_an_empty_name_is_refused()
    {
        var services = ProgramHost.Create();
        var (window, vm) = ProgramHost.Open(services, "Templates");
        var templates = Assert.IsType<TemplatesViewModel>(vm.CurrentPage);
        // The page's view is the child presented by the content control whose content is the
        // templates view model.
        var view = Assert.IsType<TemplatesView>(window.GetVisualDescendants().OfType<ContentControl>().Single(c => c.Content == templates).Presenter!.Child);
        // Each call opens a new context without tracking, so it reads what is actually stored
        // rather than cached entities.
        List<Template> Stored()
        {
            using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
            return db.Templates.AsNoTracking().ToList();
        }

        Click(Button(window, "Enregistrer"));
        await templates.SaveCommand.ExecutionTask!;
        Assert.True(Shows(window, "Le nom du template est obligatoire."));
        Assert.Empty(Stored());

        var boxes = view.GetVisualDescendants().OfType<TextBox>().ToList();
        (boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("Bijoux", "{titre} | Bijou fait main", "Pièce unique.", "bijou, fait main");
        await templates.SaveCommand.ExecuteAsync(null);
        var created = Assert.Single(Stored());
        Assert.Equal(("Bijoux", "{titre} | Bijou fait main", "Pièce unique.", "bijou, fait main"),
            (created.Name, created.TitlePattern, created.DescriptionPattern, created.TagsPattern));

        templates.SelectedTemplate = templates.Templates.Single();
        templates.EditTagsPattern = "bijou, argent";
        await templates.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("Bijoux", "bijou, argent"), (Stored().Single().Name, Stored().Single().TagsPattern));

        templates.SelectedTemplate = templates.Templates.Single();
        // Deleting removes the row from the database and from the page's list.
        await templates.DeleteCommand.ExecuteAsync(null);
        Assert.Empty(Stored());
        Assert.Empty(templates.Templates);
        window.Close();
    }
}
