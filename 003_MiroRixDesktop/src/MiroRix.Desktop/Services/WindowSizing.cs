namespace MiroRix.Desktop.Services;

public sealed record WindowSizeLimits(double Width, double Height, double MinWidth, double MinHeight);

public static class WindowSizing
{
    /// <summary>
    /// Example: a 1920x1080 working area at scaling 1.5 gives a maximum of 1248x656. A requested
    /// 1400x900 is then clamped to 1248x656, with minimums of 760x480.
    /// </summary>
    public static WindowSizeLimits Fit(
        double workingWidth,
        double workingHeight,
        double scaling,
        double requestedWidth,
        double requestedHeight)
    {
        if (!double.IsFinite(scaling) || scaling <= 0)
            throw new ArgumentOutOfRangeException(nameof(scaling));

        // Avalonia client/working-area units are device independent. Keep a small
        // operating-system margin, then cap Full HD to the layout's real floor.
        var maxWidth = Math.Max(1, workingWidth / scaling - 32);
        var maxHeight = Math.Max(1, workingHeight / scaling - 64);
        // On small screens the minimum drops to the maximum. This keeps Math.Clamp from throwing
        // when min is greater than max.
        var minWidth = Math.Min(760, maxWidth);
        var minHeight = Math.Min(480, maxHeight);

        return new WindowSizeLimits(
            Math.Clamp(requestedWidth, minWidth, maxWidth),
            Math.Clamp(requestedHeight, minHeight, maxHeight),
            minWidth,
            minHeight);
    }
}
