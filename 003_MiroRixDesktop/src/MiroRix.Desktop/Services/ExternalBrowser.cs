/*
 * Opens an HTTPS address through the system shell and rejects any other scheme with an
 * ArgumentException.
 */
using System.Diagnostics;

namespace MiroRix.Desktop.Services;

public sealed class ExternalBrowser : IExternalBrowser
{
    public void Open(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("Une adresse HTTPS est requise.");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
