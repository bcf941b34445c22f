using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MiroRix.Desktop;
using MiroRix.Infrastructure.Database;

namespace MiroRix.Tests.Desktop;

/// <summary>Tests that run the program's own service provider share the user's data folder: they run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProgramCollection
{
    public const string Name = "Program";
}

/// <summary>What App creates behind the licence: the service provider as Program builds it, on a new data folder.</summary>
public static class ProgramHost
{
    public static IServiceProvider Create(Action<AppDbContext>? seed = null)
    {
        // The program's database lives under the user's data folder: point that folder at a new one.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("mirorix-home-").FullName);
        var services = Program.BuildServiceProvider();
        using var db = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        db.Database.Migrate();
        seed?.Invoke(db);
        db.SaveChanges();
        return services;
    }
}

/// <summary>Looks up and drives controls of a headless window.</summary>
public static class Ui
{
    public static bool Shows(Control root, string text) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);

    public static TextBox Box(Control root, string placeholder) =>
        root.GetLogicalDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == placeholder);

    public static Button Button(Control root, string label) =>
        root.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == label);

    public static void Click(Control control)
    {
        Dispatcher.UIThread.RunJobs();
        var top = TopLevel.GetTopLevel(control)!;
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
    }
}
