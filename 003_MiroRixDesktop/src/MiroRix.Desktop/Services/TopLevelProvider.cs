/*
 * Mutable holder for the current top-level window, which stays null until something assigns it.
 */
using Avalonia.Controls;

namespace MiroRix.Desktop.Services;

public class TopLevelProvider
{
    public TopLevel? Current { get; set; }
}
