/*
 * Drives five workspace tools from the main window's navigation over a shop with one listing that
 * has two tags and an image: keywords, planner, price calculator, profitability and variant
 * tracking. OpenAsync opens an entry, awaits the page's Initialization through reflection, and
 * returns the provider, shell, page and its view. PressAsync and ConfirmAsync run the commands
 * bound to labelled buttons, awaiting async ones. Each test also builds a second view model of the
 * same type from the provider and awaits its Initialization. This shows the edits were written to
 * storage rather than only held in memory.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Application.Workspace;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Database;
using static MiroRix.Tests.Desktop.Ui;

namespace MiroRix.Tests.Desktop;

/// <summary>The workspace tools, each opened from the main window's navigation; their data lives in the workspace files.</summary>
[Collection(ProgramCollection.Name)]
public sealed class WorkspaceToolsTests
{
    /// <summary>
    /// AddShop saves the listing first, so its Id is known when the tags and image are added.
    /// ProgramHost.Create saves these after the callback.
    /// </summary>
    private static void Seed(AppDbContext db)
    {
        // Price 40 and quantity 3 are the values the calculator and variant tests read back.
        var listing = new Listing { Title = "Bougie lavande", Price = 40, Quantity = 3, Currency = "EUR" };
        var shop = ProgramHost.AddShop(db, listing);
        db.ListingTags.AddRange(new ListingTag { ListingId = listing.Id, Value = "bougie" }, new ListingTag { ListingId = listing.Id, Value = "lavande" });
        db.ListingImages.Add(new ListingImage { ListingId = listing.Id, ShopId = shop.Id, Url = "https://img.example/bougie.jpg" });
    }

    /// <summary>The page of one navigation entry in the main window over the seeded shop, once it has loaded.</summary>
    private static async Task<(IServiceProvider Services, MainViewModel Main, TVm Page, TView View)> OpenAsync<TVm, TView>(string title)
        where TVm : ViewModelBase where TView : Control
    {
        var services = ProgramHost.Create(Seed);
        var (window, main) = ProgramHost.Open(services, title);
        var page = Assert.IsType<TVm>(main.CurrentPage);
        // The property is looked up by reflection on the concrete page type. A page without it
        // throws here instead of being skipped.
        await (Task)page.GetType().GetProperty("Initialization")!.GetValue(page)!;
        Dispatcher.UIThread.RunJobs();
        // The view is the window's only control of type TView.
        return (services, main, page, window.GetVisualDescendants().OfType<TView>().Single());
    }

    /// <summary>Runs the command a button of the view is bound to, as a click does.</summary>
    private static async Task PressAsync(Control view, string label, int index = 0)
    {
        // The index picks among buttons sharing a label, such as the two capture buttons of
        // variant tracking.
        var button = view.GetLogicalDescendants().OfType<Button>().Where(b => b.Content as string == label).ElementAt(index);
        // Checking CanExecute first makes a disabled button fail with its label instead of running
        // a command the UI would not run.
        Assert.True(button.Command!.CanExecute(button.CommandParameter), label);
        button.Command.Execute(button.CommandParameter);
        // Only async relay commands with a running ExecutionTask are awaited; other commands have
        // already finished.
        if (button.Command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand { ExecutionTask: { } running }) await running;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Answers the confirmation the running command shows.</summary>
    private static async Task ConfirmAsync(Control view, string label)
    {
        var button = view.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == label);
        // Execute is not awaited, so the command can reach its confirmation dialog. Confirm clicks
        // the dialog's confirm button, and only then is the command's task awaited, since it waits
        // on that answer.
        button.Command!.Execute(null);
        Confirm((Window)TopLevel.GetTopLevel(view)!);
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)button.Command).ExecutionTask!;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Sets the index in the first ComboBox of WorkspaceListingChoice items; the tests treat index
    /// 1 as the seeded listing.
    /// </summary>
    private static void Select(Control view, int index) =>
        view.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource is IEnumerable<WorkspaceListingChoice>).SelectedIndex = index;

    [AvaloniaFact]
    public async Task Keyword_library_imports_a_listings_tags_saves_searches_applies_and_deletes_a_collection()
    {
        var (services, _, vm, view) = await OpenAsync<KeywordLibraryViewModel, KeywordLibraryView>("Mots-clés et tags");
        Select(view, 1);
        await PressAsync(view, "Charger les tags de l’annonce");
        // Loading names the set after the listing and writes its tags as comma-separated text.
        Assert.Equal(("Bougie lavande", "bougie, lavande"), (vm.Name, vm.TagsText));

        // The added tag has 35 characters: 2 + 4 + 6 + 4 + 4 + 4 + 5 letters and 6 spaces. That is
        // over the 30 shown in the preview.
        vm.TagsText += ", un joli cadeau fait main pour maman";
        Assert.True(Shows(view, "un joli cadeau fait main pour maman · 35/30"));
        Assert.True(vm.TagPreviews[2].Invalid);
        await PressAsync(view, "Enregistrer le jeu");
        // Saving while a tag is invalid stores no set.
        Assert.Empty(vm.Items);
        Assert.True(Shows(view, "Un tag dépasse 30 caractères. Raccourcissez les tags rouges."));

        vm.TagsText = "bougie, lavande, cadeau maman";
        await PressAsync(view, "Enregistrer le jeu");
        // 3/13 counts the set's three tags against 13.
        Assert.True(Shows(view, "Bougie lavande · 3/13"));
        vm.Search = "savon";
        Assert.Empty(vm.VisibleItems);
        // A word present only in a tag finds the set.
        vm.Search = "maman";
        Assert.Single(vm.VisibleItems);

        // With MergeTags off, the listing's tags become the two typed ones, and the seeded
        // lavender tag is dropped.
        vm.MergeTags = false;
        vm.TagsText = "cadeau maman, bougie";
        await ConfirmAsync(view, "Appliquer à l’annonce…");
        var tags = await services.GetRequiredService<IListingRepository>().GetTagsAsync(vm.ListingChoices[1].Id!.Value);
        Assert.Equal(["bougie", "cadeau maman"], tags.Select(t => t.Value).Order());

        var restarted = ActivatorUtilities.CreateInstance<KeywordLibraryViewModel>(services);
        await restarted.Initialization;
        // The saved set keeps its own three tags, not the text typed for applying.
        Assert.Equal(["bougie", "lavande", "cadeau maman"], restarted.Items.Single().Tags);
        vm.SelectedItem = vm.Items.Single();
        await ConfirmAsync(view, "Supprimer ce jeu");
        // Deleting leaves nothing under the tag-collections key of the workspace store.
        Assert.Empty(await services.GetRequiredService<IWorkspaceStore>().LoadAsync<TagCollection>("tag-collections"));
    }

    [AvaloniaFact]
    public async Task Planner_adds_edits_completes_and_deletes_tasks_with_its_day_and_done_filters()
    {
        var (services, _, vm, view) = await OpenAsync<ShopPlannerViewModel, ShopPlannerView>("Planificateur");
        // The boxes are listed once; per the comments below, index 0 hides completed tasks and
        // index 1 widens the list beyond the chosen day.
        var checks = view.GetLogicalDescendants().OfType<CheckBox>().ToList();
        vm.Title = "Retoucher les photos";
        vm.DueDate = DateTimeOffset.Now.Date.AddDays(2);
        await PressAsync(view, "Enregistrer la tâche");
        // A new task clears the selection, so the next save adds a second task instead of
        // overwriting the first.
        await PressAsync(view, "+ Nouvelle tâche");
        vm.Title = "Revoir les tags";
        await PressAsync(view, "Enregistrer la tâche");
        vm.SelectedItem = vm.Items.Single(t => t.Title == "Retoucher les photos");
        vm.Title = "Retoucher les photos du mug";
        // With a task selected, saving renames it rather than adding one.
        await PressAsync(view, "Enregistrer la tâche");
        Assert.Equal(["Revoir les tags", "Retoucher les photos du mug"], vm.VisibleItems.Select(t => t.Title));

        checks[1].IsChecked = false; // only the day chosen in the calendar (today)
        // Limited to today, the task due in two days drops out.
        Assert.Equal(["Revoir les tags"], vm.VisibleItems.Select(t => t.Title));
        vm.SelectedItem = vm.Items.Single(t => t.Title == "Revoir les tags");
        await PressAsync(view, "Marquer comme terminée");
        // The completed task is hidden while index 0 stays checked.
        Assert.Empty(vm.VisibleItems);
        checks[0].IsChecked = false; // show the completed tasks
        // 1 to do is the renamed task, and 1 done is the one just completed.
        Assert.True(Shows(view, "1 à faire · 0 en retard · 1 terminée(s)"));
        // The day filter still hides the future task, so the only visible one is the completed
        // task that is deleted next.
        vm.SelectedItem = vm.VisibleItems.Single();

        await ConfirmAsync(view, "Supprimer la tâche");
        var restarted = ActivatorUtilities.CreateInstance<ShopPlannerViewModel>(services);
        await restarted.Initialization;
        Assert.Equal("Retoucher les photos du mug", restarted.Items.Single().Title);
    }

    [AvaloniaFact]
    public async Task Price_calculator_prices_a_listing_saves_and_duplicates_its_scenario_and_opens_the_listing()
    {
        var (services, main, vm, view) = await OpenAsync<PriceCalculatorViewModel, PriceCalculatorView>("Calculateur de prix");
        Select(view, 1);
        // Takes the listing's price of 40 as the scenario's price.
        await PressAsync(view, "Reprendre le prix de l’annonce");
        (vm.Materials, vm.Minutes, vm.HourlyRate, vm.TransactionPercent) = (10, 30, 20, 10);
        // 40 € revenue, 10 € labour, 10 € materials, 4 € fees: 16 € profit (40 %); 20 € / 0.9 and 20 € / 0.6.
        Assert.Equal(new CostResult(40, 10, 10, 4, 16, 40, 20 / 0.9m, 20 / 0.6m), vm.Result);
        // TargetDisplay is searched as the view model formats it, so the check doesn't depend on
        // number format.
        Assert.True(Shows(view, vm.TargetDisplay));

        await PressAsync(view, "Enregistrer");
        // Duplicating the saved scenario stores a copy with the same figures and a (copie) suffix.
        await PressAsync(view, "Dupliquer");
        var restarted = ActivatorUtilities.CreateInstance<PriceCalculatorViewModel>(services);
        await restarted.Initialization;
        Assert.Equal(["Bougie lavande", "Bougie lavande (copie)"], restarted.Items.Select(s => s.Name));
        Assert.All(restarted.Items, s => Assert.Equal((40m, 10m), (s.Price, s.Materials)));

        await PressAsync(view, "Ouvrir l’annonce");
        // Opening the listing switches the main window to the listing editor.
        Assert.IsType<ListingEditorViewModel>(main.CurrentPage);
    }

    [AvaloniaFact]
    public async Task Profitability_records_sales_imports_its_csv_template_filters_dates_and_exports()
    {
        var (services, _, vm, view) = await OpenAsync<ProfitabilityViewModel, ProfitabilityView>("Rentabilité");
        (vm.Reference, vm.ItemRevenue, vm.Fees, vm.UnitCost) = ("R-1", 30, 3, 10);
        await PressAsync(view, "Enregistrer");
        Assert.True(Shows(view, vm.ProfitDisplay));
        // Profit 17 is 30 revenue minus 3 fees minus 10 unit cost.
        Assert.Equal(17m, vm.Items.Single().Profit);

        var folder = Directory.CreateTempSubdirectory().FullName;
        var (template, export) = (Path.Combine(folder, "modele.csv"), Path.Combine(folder, "export.csv"));
        var picker = new TestFilePicker { SavePath = template, OpenPath = template };
        // The second view model gets TestFilePicker, so its file dialogs return the temp paths;
        // the window's page keeps the registered picker.
        var tools = ActivatorUtilities.CreateInstance<ProfitabilityViewModel>(services, picker);
        await tools.Initialization;
        await tools.ExportTemplateCommand.ExecuteAsync(null);
        var thisMonth = DateTime.Today.ToString("yyyy-MM-dd");
        // Two rows are appended to the exported template, R-2 dated today and R-3 dated years
        // back.
        await File.AppendAllTextAsync(template, $"\nR-2,{thisMonth},Mug,2,40,5,0,4,6,1,5,0,0,,oui\nR-3,2020-01-15,Savon,1,8,0,0,1,2,0,0,0,0,,non");
        await tools.ImportCommand.ExecuteAsync(null);
        Assert.Equal("2 ligne(s) importée(s), 0 référence(s) existante(s) ignorée(s).", tools.StatusMessage);
        // R-3 is imported but lies outside the current date filter, so only R-1 and R-2 are
        // visible.
        Assert.Equal(["R-1", "R-2"], tools.VisibleItems.Select(s => s.Reference).Order());
        // The third part of the summary counts the costs to check.
        Assert.Equal("1 coût(s) à vérifier", tools.Summary.Split(" · ")[2]);

        // All dates widens the filter, so the export holds all three sales and is four lines long.
        tools.AllDatesCommand.Execute(null);
        picker.SavePath = export;
        await tools.ExportCommand.ExecuteAsync(null);
        Assert.Equal(4, File.ReadAllLines(export).Length);
        var restarted = ActivatorUtilities.CreateInstance<ProfitabilityViewModel>(services);
        await restarted.Initialization;
        // The recorded sale and both imported rows are found by a fresh view model.
        Assert.Equal(3, restarted.Items.Count);
    }

    [AvaloniaFact]
    public async Task Variant_tracking_captures_a_listing_before_and_after_a_change_compares_and_saves()
    {
        var (services, _, vm, view) = await OpenAsync<VariantTrackingViewModel, VariantTrackingView>("Tests A/B");
        Select(view, 1);
        // Button 0 captures the listing as it is now, before the change.
        await PressAsync(view, "Capturer l’annonce", 0);
        var repository = services.GetRequiredService<IListingRepository>();
        var listing = (await repository.GetByIdAsync(vm.SelectedListing!.Id!.Value))!;
        // The edit goes through ListingEditService and changes the title and the price to 45, so
        // the second capture differs.
        await services.GetRequiredService<MiroRix.Application.Listings.ListingEditService>().SaveAsync(listing.Id,
            new(listing.Title + " parfumée", listing.Description, 45, listing.Quantity, ["bougie"]));
        await PressAsync(view, "Capturer l’annonce", 1);
        // The photo of the after capture is the image seeded with the listing.
        Assert.Equal(("Bougie lavande", 40m, "Bougie lavande parfumée", 45m, "https://img.example/bougie.jpg"),
            (vm.BeforeTitle, vm.BeforePrice, vm.AfterTitle, vm.AfterPrice, vm.AfterPhoto));

        (vm.BeforeVisits, vm.BeforeOrders, vm.BeforeRevenue, vm.AfterVisits, vm.AfterOrders, vm.AfterRevenue) = (70, 1, 40, 140, 7, 315);
        // 70 and 140 visits come out as 10.0 and 20.0 per day. Conversion is 1/70 = 1.43 % and
        // 7/140 = 5.00 %, a gain of 3.57 points. Commas are replaced so the check also holds in
        // cultures with a decimal comma.
        Assert.StartsWith("Visites/jour : 10.0 → 20.0 · Conversion : 1.43 % → 5.00 % (+3.57 pt)", vm.ComparisonDisplay.Replace(',', '.'));
        Assert.True(Shows(view, vm.ComparisonDisplay));

        vm.Name = "Titre plus parlant";
        await PressAsync(view, "Enregistrer le test");
        var restarted = ActivatorUtilities.CreateInstance<VariantTrackingViewModel>(services);
        await restarted.Initialization;
        // The reopened test keeps the after visits and the changed title.
        Assert.Equal((140, "Bougie lavande parfumée"), (restarted.Items.Single().After.Visits, restarted.Items.Single().After.Title));
    }
}
