using System.Diagnostics;
using MiroRix.Application.Social;

namespace MiroRix.Infrastructure.Social.Auth;

/// <summary>Ouverture du <b>navigateur système par défaut</b> (RFC 8252 — loopback : jamais d'interception).</summary>
public sealed class SystemBrowser : ISystemBrowser
{
    public Task OpenAsync(string url, CancellationToken ct = default)
    {
        // UseShellExecute hands the URL to the OS default handler. The token is unused, and the
        // task completes as soon as the process is started.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
