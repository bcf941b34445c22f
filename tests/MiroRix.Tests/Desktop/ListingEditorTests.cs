/*
 * Drives the listing editor end to end in a headless Avalonia window. Each test seeds a database
 * through Open, opens an editor page through AppNavigator via Edit, acts on named controls, then
 * reads the outcome back from the view model, the window or a fresh AppDbContext. Open always
 * seeds the same candle and mug listings and returns their ids in that order, so ids[0] is the
 * candle and ids[1] the mug. Edit must run before any control lookup, because it waits until the
 * editor has loaded its title and its view is attached.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Desktop.Controls;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Infrastructure.Database;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

/// <summary>
/// Shares ProgramCollection with the other desktop test classes, so xUnit runs them one after
/// another rather than in parallel.
/// </summary>
[Collection(ProgramCollection.Name)]
public sealed class ListingEditorTests
{
    /// <summary>
    /// This value is 34 characters long, over the 30-character tag limit that the guided editor
    /// checks; Open seeds it on the mug.
    /// </summary>
    private const string LongTag = "bougie artisanale parfumée lavande";

    [AvaloniaFact]
    public async Task Editor_opened_from_the_list_saves_the_edits_with_versions_and_scores_copies_and_goes_back()
    {
        var (services, window, main, ids) = Open();
        // Selecting the CSV listings entry first puts the listings page behind the editor, which
        // the closing Annuler check expects to return to.
        main.SelectedItem = main.NavigationItems.First(n => n.Title == "Annonces CSV");
        var editor = await Edit(window, main, () => services.GetRequiredService<AppNavigator>().OpenListingEditor(ids[0]));
        // These are the candle values that Open seeds.
        Assert.Equal(("Bougie lavande", 18.5m, 7, "cire de soja", "bougie"), (Named<TextBox>(window, "TitleInput").Text,
            editor.EditPrice, editor.EditQuantity, editor.Materials, editor.FocusKeyword));
        // The 6 matches the length of bougie, which is both the seeded tag and the focus keyword;
        // 30 is the same limit as in the tag messages.
        Assert.True(Shows(window, "6/30"));
        // The score is kept here to prove that it is recomputed from unsaved edits.
        var before = editor.LiveScore;

        Named<TextBox>(window, "TitleInput").Text = "Bougie parfumée lavande, cire de soja naturelle";
        // The comma splits this input into two tags; the tag check after saving shows them stored
        // as bougie soja and cadeau fête des mères, next to the seeded bougie.
        Named<TextBox>(window, "TagInput").Text = "cadeau fête des mères, bougie soja";
        Click(Button(window, "Ajouter"));
        // The materials box has no name, so it is found by its current text; Single fails if
        // another box holds the same text.
        window.GetLogicalDescendants().OfType<TextBox>().Single(b => b.Text == "cire de soja").Text = "cire de soja, coton";
        Assert.NotEqual(before, editor.LiveScore);
        Click(Named<Button>(window, "SaveButton"));
        await Until(() => editor.StatusMessage == "Annonce enregistrée. Vous pouvez continuer à la modifier.");

        // A new context from the factory reads what was written to the database, not the editor's
        // in-memory state.
        using (var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
        {
            var listing = db.Listings.Single(l => l.Id == ids[0]);
            Assert.Equal(("Bougie parfumée lavande, cire de soja naturelle", "cire de soja, coton", editor.LiveScore, editor.QualityScore),
                (listing.Title, listing.Materials, listing.SeoScore, listing.QualityScore));
            Assert.Equal(["bougie", "bougie soja", "cadeau fête des mères"],
                db.ListingTags.Where(t => t.ListingId == ids[0]).Select(t => t.Value).OrderBy(v => v));
            // There is one version row per changed field. The description was not edited, yet it
            // gets a row whose new value drops the script element, so saving rewrites the
            // description without it. The tags row joins the values with a comma and a space, in
            // sorted order.
            Assert.Equal(["Description:<p>Bougie <strong>lavande</strong><script>x()</script></p>:<p>Bougie <strong>lavande</strong></p>",
                "Matériaux:cire de soja:cire de soja, coton", "Tags:bougie:bougie, bougie soja, cadeau fête des mères", "Titre:Bougie lavande:Bougie parfumée lavande, cire de soja naturelle"],
                db.ListingVersions.Where(v => v.ListingId == ids[0]).Select(v => v.FieldName + ":" + v.OldValue + ":" + v.NewValue).OrderBy(v => v));
            // Saving also records exactly one SEO audit, and its score is the live score.
            Assert.Equal(editor.LiveScore, db.SeoAudits.Single(a => a.ListingId == ids[0]).Score);
        }

        // The HTML copy is the saved description without the script, and the text copy strips the
        // markup down to Bougie lavande.
        Click(Button(window, "Copier le HTML"));
        await Until(() => editor.StatusMessage == "Code HTML copié.");
        Assert.Equal("<p>Bougie <strong>lavande</strong></p>", await window.Clipboard!.TryGetTextAsync());
        Click(Button(window, "Copier le texte"));
        await Until(() => editor.StatusMessage == "Texte de la description copié.");
        Assert.Equal("Bougie lavande", await window.Clipboard!.TryGetTextAsync());

        // The local assistant answers without a network call; 3/13 counts the three saved tags
        // against 13 slots.
        Click(Button(window, "Suggérer des corrections"));
        Assert.StartsWith("Conseils locaux :", editor.AssistantResponse);
        Assert.True(Shows(window, "Utilisation des 13 emplacements (3/13)"));
        // Annuler leaves the editor and returns to the listings page selected at the start.
        Click(Button(window, "Annuler"));
        Assert.IsType<ListingsViewModel>(main.CurrentPage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Description_tool_wraps_the_words_selected_before_the_click()
    {
        var (services, window, main, ids) = Open();
        var editor = await Edit(window, main, () => services.GetRequiredService<AppNavigator>().OpenListingEditor(ids[0]));
        var description = Named<DescriptionEditor>(window, "DescriptionEditor");
        var source = description.GetLogicalDescendants().OfType<TextBox>().Single();
        source.Text = "un cadeau femme";
        // The box is focused first, and then indices 3 to 9 are selected, which is the word
        // cadeau. This checks that the selection made before the B click is the text that gets
        // wrapped.
        Click(source);
        (source.SelectionStart, source.SelectionEnd) = (3, 9);
        Click(description.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "B"));
        Assert.Equal("un <strong>cadeau</strong> femme", editor.EditDescription);
        window.Close();
    }

    [AvaloniaFact]
    public async Task List_tool_makes_one_item_of_each_selected_line()
    {
        var (services, window, main, ids) = Open();
        var editor = await Edit(window, main, () => services.GetRequiredService<AppNavigator>().OpenListingEditor(ids[0]));
        var description = Named<DescriptionEditor>(window, "DescriptionEditor");
        var source = description.GetLogicalDescendants().OfType<TextBox>().Single();
        // The blank middle line yields no list item; only the two text lines become li elements.
        source.Text = "Perles de verre 6 mm\n\nFil élastique solide";
        // Selecting from 0 to the full text length covers all three lines.
        Click(source);
        (source.SelectionStart, source.SelectionEnd) = (0, source.Text.Length);
        Click(description.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "•"));
        Assert.Equal("<ul>\n<li>Perles de verre 6 mm</li>\n<li>Fil élastique solide</li>\n</ul>", editor.EditDescription);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Guided_tags_editor_refuses_to_save_an_overlong_or_duplicate_tag()
    {
        var (services, window, main, ids) = Open();
        // The guided editor opens on the mug, whose seeded LongTag is too long to save.
        var editor = await Edit(window, main, () => services.GetRequiredService<AppNavigator>().OpenGuidedTagsEditor(ids[1]));
        Assert.True(Shows(window, "Étape 1 / 4 · Tags Etsy"));

        // The first save is refused because of LongTag.
        Click(Named<Button>(window, "SaveButton"));
        Assert.Equal("Raccourcissez les tags qui dépassent 30 caractères avant d'enregistrer.", editor.StatusMessage);
        // Removing LongTag through the command only changes the editor's state; the database check
        // below shows it is still stored.
        editor.RemoveTagCommand.Execute(LongTag);
        // Mug differs from the seeded tag mug only by case, so the second save is refused as a
        // duplicate.
        Named<TextBox>(window, "TagInput").Text = "Mug";
        Click(Button(window, "Ajouter"));
        Click(Named<Button>(window, "SaveButton"));
        Assert.Equal("Retirez les doublons de tags affichés en rouge avant d'enregistrer.", editor.StatusMessage);

        using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // Neither refused save wrote a version or changed the stored tags.
        Assert.Empty(db.ListingVersions);
        Assert.Equal([LongTag, "mug"], db.ListingTags.Where(t => t.ListingId == ids[1]).Select(t => t.Value).OrderBy(v => v));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Restoring_a_version_from_the_history_puts_the_old_value_back()
    {
        // The extra seed gives the candle one title version whose old value is Bougie.
        var (services, window, main, ids) = Open((db, id) => db.ListingVersions.Add(new ListingVersion
            { ListingId = id, FieldName = "Titre", OldValue = "Bougie", NewValue = "Bougie lavande", ChangeSource = "manuel" }));
        var editor = await Edit(window, main, () => services.GetRequiredService<AppNavigator>().OpenListingEditor(ids[0]));

        Click(Button(window, "Historique"));
        // Restaurer on that version puts its old value back into the editor and into the database.
        Click(Button(window, "Restaurer"));
        await Until(() => editor.EditTitle == "Bougie");

        using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        Assert.Equal("Bougie", db.Listings.Single(l => l.Id == ids[0]).Title);
        // The restore is itself recorded as a new version, with its own change source.
        Assert.Contains(db.ListingVersions, v => v.ChangeSource == "restauration-historique" && v.NewValue == "Bougie");
        window.Close();
    }

    /// <summary>
    /// Seeds a candle with a script element in its HTML description and a mug carrying one valid
    /// and one overlong tag. It then runs the optional extra seed with the candle id and opens the
    /// main window. The tags use candle.Id and mug.Id right after AddShop, so they need that call
    /// to have given the listings their keys.
    /// </summary>
    private static (IServiceProvider, MainWindow, MainViewModel, int[]) Open(Action<AppDbContext, int>? more = null)
    {
        var candle = new Listing { Title = "Bougie lavande", Description = "<p>Bougie <strong>lavande</strong><script>x()</script></p>",
            Price = 18.5m, Quantity = 7, Materials = "cire de soja", Currency = "EUR" };
        var mug = new Listing { Title = "Mug", Quantity = 3, Currency = "EUR" };
        var services = ProgramHost.Create(db =>
        {
            ProgramHost.AddShop(db, candle, mug);
            db.ListingTags.AddRange(new ListingTag { ListingId = candle.Id, Value = "bougie" },
                new ListingTag { ListingId = mug.Id, Value = "mug" }, new ListingTag { ListingId = mug.Id, Value = LongTag });
            more?.Invoke(db, candle.Id);
        });
        var (window, main) = ProgramHost.Open(services);
        return (services, window, main, [candle.Id, mug.Id]);
    }

    /// <summary>
    /// Runs the navigation and asserts that the page is a listing editor. It then waits until the
    /// title is loaded and the view is in the logical tree. RunJobs drains queued UI work so that
    /// bindings are current before the test touches any control.
    /// </summary>
    private static async Task<ListingEditorViewModel> Edit(Window window, MainViewModel main, Action open)
    {
        open();
        var editor = Assert.IsType<ListingEditorViewModel>(main.CurrentPage);
        await Until(() => editor.EditTitle != "" && window.GetLogicalDescendants().OfType<ListingEditorView>().Any());
        Dispatcher.UIThread.RunJobs();
        return editor;
    }

    /// <summary>
    /// Single throws when no control, or more than one control, of that type carries the name.
    /// </summary>
    private static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);
}
