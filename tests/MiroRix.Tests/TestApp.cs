using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(MiroRix.Tests.TestApp))]

namespace MiroRix.Tests;

/// <summary>The program's own Avalonia application (theme, resources, styles, view locator), headless.</summary>
public static class TestApp
{
    /// <summary>
    /// This runs the desktop App headless for the Avalonia tests.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<MiroRix.Desktop.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
