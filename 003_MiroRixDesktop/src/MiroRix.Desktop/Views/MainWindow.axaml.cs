/*
 * Keeps the main window sized and placed inside its current screen's working area, and switches to
 * a compact layout on narrow widths. Construction fits once without centering, and opening fits
 * again centered. Moves, scaling changes and screen changes post a deferred refit, and the
 * remembered working area and scaling let plain moves on the same screen skip it. Size changes
 * rerun the compact layout.
 */
using Valtavex.Feedback.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MiroRix.Desktop.Controls;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.Views;

public partial class MainWindow : Window
{
    private PixelRect? _lastWorkingArea;
    private double _lastScaling;
    private bool _fitQueued;

    public MainWindow()
    {
        InitializeComponent();
        FitToScreen(center: false);

        Opened += (_, _) => FitToScreen(center: true);
        PositionChanged += (_, _) => QueueScreenFit();
        ScalingChanged += (_, _) => QueueScreenFit(force: true);
        Screens.Changed += OnScreensChanged;
        Closed += (_, _) => Screens.Changed -= OnScreensChanged;
        SizeChanged += (_, _) => UpdateCompactLayout();

        UpdateCompactLayout();
    }

    public void SetFeedbackServices(FeedbackServices services)
    {
        FeedbackBtn.Services = services;
    }

    private void OnScreensChanged(object? sender, EventArgs e) => QueueScreenFit(force: true);

    private void QueueScreenFit(bool force = false)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // Forced requests skip the comparison, so a scaling or screen change refits even when the
        // remembered values still match.
        if (screen is null || (!force && _lastWorkingArea == screen.WorkingArea && _lastScaling == screen.Scaling))
            return;
        // Collapses a burst of requests into one pending post; the flag is cleared inside the
        // callback before fitting.
        if (_fitQueued)
            return;

        _fitQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _fitQueued = false;
            FitToScreen(center: false);
        }, DispatcherPriority.Background);
    }

    private void FitToScreen(bool center)
    {
        if (WindowState != WindowState.Normal)
            return;

        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
            return;

        var area = screen.WorkingArea;
        _lastWorkingArea = area;
        _lastScaling = screen.Scaling;

        var size = WindowSizing.Fit(area.Width, area.Height, screen.Scaling, Width, Height);
        // The border is frame size minus client size; it is zero when FrameSize is null.
        var borderWidth = Math.Max(0, (FrameSize?.Width ?? ClientSize.Width) - ClientSize.Width);
        var borderHeight = Math.Max(0, (FrameSize?.Height ?? ClientSize.Height) - ClientSize.Height);
        MinWidth = size.MinWidth;
        MinHeight = size.MinHeight;
        Width = size.Width;
        Height = size.Height;

        // Converts to physical pixels to match WorkingArea, e.g. width 1000 plus border 16 at
        // scaling 1.5 gives 1524.
        var frameWidth = (int)Math.Ceiling((size.Width + borderWidth) * screen.Scaling);
        var frameHeight = (int)Math.Ceiling((size.Height + borderHeight) * screen.Scaling);
        // Max pins the left or top edge to the area when the frame is larger than it.
        var maxX = Math.Max(area.X, area.Right - frameWidth);
        var maxY = Math.Max(area.Y, area.Bottom - frameHeight);

        // With area X 0, Right 1920 and frame 1524, maxX is 396, so centering gives 198.
        Position = new PixelPoint(
            center ? area.X + (maxX - area.X) / 2 : Math.Clamp(Position.X, area.X, maxX),
            center ? area.Y + (maxY - area.Y) / 2 : Math.Clamp(Position.Y, area.Y, maxY));
    }

    private void UpdateCompactLayout()
    {
        var compactShell = ClientSize.Width < 1100;
        if (ShellGrid.ColumnDefinitions is AvaloniaList<ColumnDefinition> columns)
            columns[0].Width = new GridLength(compactShell ? 200 : 240);
        SearchPlaceholder.IsVisible = !compactShell;
        ConnectionStatus.MaxWidth = compactShell ? 140 : 260;

        foreach (var grid in this.GetVisualDescendants().OfType<ResponsiveGrid>())
            grid.InvalidateMeasure();
    }
}
