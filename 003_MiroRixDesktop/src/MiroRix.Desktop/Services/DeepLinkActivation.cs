/*
 * Filters incoming URI strings down to absolute mirorix-scheme links, matching the scheme
 * case-insensitively, and raises Activated for those on the Avalonia UI thread. Anything else is
 * silently ignored.
 */
using Avalonia.Threading;

namespace MiroRix.Desktop.Services;

public sealed class DeepLinkActivation : IDeepLinkActivation
{
    public const string Scheme = "mirorix";
    public event Action<Uri>? Activated;

    public void Handle(string? rawUri)
    {
        if (!Uri.TryCreate(rawUri, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return;
        Dispatcher.UIThread.Post(() => Activated?.Invoke(uri));
    }
}
