using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace MiroRix.Desktop.Services;

/// <summary>
/// Raccourci de capture d'écran en présentation (Windows + Maj, celui de Windows + Maj + S) :
/// tant qu'il est tenu, les flèches servent à l'outil de capture, pas à la page.
/// </summary>
public static class PresentationHotkeys
{
    private static KeyModifiers _heldModifiers;

    static PresentationHotkeys()
    {
        // Tunnel class handlers on every TopLevel that also receive handled events, so the
        // modifiers are tracked even when a control consumes the key. They are registered when the
        // class is first used.
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>((_, e) => _heldModifiers = e.KeyModifiers, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>((_, e) => _heldModifiers = e.KeyModifiers, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// True only while both Meta and Shift are held. The state is shared by all windows.
    /// </summary>
    public static bool IsCaptureHotkeyHeld() => _heldModifiers.HasFlag(KeyModifiers.Meta | KeyModifiers.Shift);
}
