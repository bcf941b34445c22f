using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Desktop;
using MiroRix.Desktop.Services;
using MiroRix.Desktop.ViewModels;
using MiroRix.Desktop.Views;
using MiroRix.Domain.Entities;
using MiroRix.Infrastructure.Database;

namespace MiroRix.Tests.Desktop;

/// <summary>Tests that run the program's own service provider share the user's data folder: they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProgramCollection
{
    /// <summary>
    /// Collection attributes use this name to join the serial collection.
    /// </summary>
    public const string Name = "Program";
}

/// <summary>What App creates behind the licence: the service provider as Program builds it, on a new data folder.</summary>
public static class ProgramHost
{
    /// <summary>
    /// Sets a process-wide environment variable. This is why the collection never runs in parallel.
    /// </summary>
    public static IServiceProvider Create(Action<AppDbContext>? seed = null)
    {
        // The program's database lives under the user's data folder: point that folder at a new one.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mirorix-home-").FullName);
        // The provider is built after the variable is set, so the database path resolves inside
        // the new folder.
        var services = Program.BuildServiceProvider();
        using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // Creates the schema on the empty database before any seed touches it.
        db.Database.Migrate();
        seed?.Invoke(db);
        // Also runs with no seed, when there is nothing to save.
        db.SaveChanges();
        return services;
    }

    /// <summary>Seeds the shop « Atelier Lune » with these listings, saved so that their ids are known.</summary>
    public static Shop AddShop(AppDbContext db, params Listing[] listings)
    {
        var shop = new Shop { ShopName = "Atelier Lune" };
        db.Shops.Add(shop);
        // This save assigns shop.Id, which the listings must carry before they are added.
        db.SaveChanges();
        foreach (var listing in listings) listing.ShopId = shop.Id;
        db.Listings.AddRange(listings);
        // This second save gives the listings the ids callers use afterwards, such as candle.Id.
        db.SaveChanges();
        return shop;
    }

    /// <summary>The main window as App shows it behind the licence, with the page of a navigation entry open.</summary>
    public static (MainWindow Window, MainViewModel Main) Open(IServiceProvider services, string? entry = null)
    {
        var main = services.CreateScope().ServiceProvider.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = main };
        // Services that look up the current top level find this window.
        services.GetRequiredService<TopLevelProvider>().Current = window;
        window.Show();
        // The title must match exactly one navigation entry, or Single throws.
        if (entry is not null) main.SelectedItem = main.NavigationItems.Single(n => n.Title == entry);
        Dispatcher.UIThread.RunJobs();
        return (window, main);
    }
}

/// <summary>The file dialogs, answered with the paths the test chose.</summary>
public sealed class TestFilePicker : IFilePickerService
{
    public string? OpenPath { get; set; }
    public string? SavePath { get; set; }
    public Task<string?> PickCsvToOpenAsync() => Task.FromResult(OpenPath);
    public Task<string?> PickCsvToSaveAsync(string suggestedFileName) => Task.FromResult(SavePath);
}

/// <summary>Looks up and drives controls of a headless window.</summary>
public static class Ui
{
    public static bool Shows(Control root, string text)
    {
        Dispatcher.UIThread.RunJobs();
        // Exact text only, and only text that is actually visible.
        return root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);
    }

    public static TextBox Box(Control root, string placeholder) =>
        root.GetLogicalDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == placeholder);

    public static Button Button(Control root, string label) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == label && b.IsEffectivelyVisible);

    /// <summary>Clicks the middle of a control, scrolled into view first as the pages scroll past the window.</summary>
    public static void Click(Control control)
    {
        Dispatcher.UIThread.RunJobs();
        // The view is scrolled and laid out again before the point is measured, so the point lies
        // inside the window.
        control.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var top = TopLevel.GetTopLevel(control)!;
        // MouseDown expects coordinates relative to the top level, not to the control.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
    }

    /// <summary>Answers yes to the confirmation dialog the window shows.</summary>
    public static void Confirm(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        Click(Assert.IsType<ConfirmDialogWindow>(Assert.Single(window.OwnedWindows)).ConfirmButton);
    }

    /// <summary>Runs the UI's jobs until the condition holds (5 s at most), then asserts it.</summary>
    public static async Task Until(Func<bool> done)
    {
        // At most 500 rounds of 10 ms, about 5 s.
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        // Asserted once more so a timeout fails the test rather than passing silently.
        Assert.True(done());
    }
}
