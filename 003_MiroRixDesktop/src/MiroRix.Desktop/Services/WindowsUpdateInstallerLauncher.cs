/*
 * Re-hashes the downloaded installer and compares it with the expected SHA-256, then runs it
 * silently and waits for it to finish. A start failure or an unexpected exit code becomes an
 * exception.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using MiroRix.Application.Updates;

namespace MiroRix.Desktop.Services;

public sealed class WindowsUpdateInstallerLauncher : IUpdateInstallerLauncher
{
    public async Task InstallAsync(DownloadedAppUpdate update)
    {
        // The hash is compared as hex text with case ignored, so an expected value in either upper
        // or lower case matches.
        await using var file = new FileStream(update.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actual = await SHA256.HashDataAsync(file);
        if (!Convert.ToHexString(actual).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installer changed after download.");

        var arguments = "/SILENT /SP- /NORESTART /CLOSEAPPLICATIONS " +
                        "/NOFORCECLOSEAPPLICATIONS /UPDATE=1 /LOG";

        var psi = new ProcessStartInfo
        {
            FileName = update.FilePath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(update.FilePath),
            UseShellExecute = true
        };

        using var process = Process.Start(psi) ??
            throw new InvalidOperationException("Installer did not start.");

        await process.WaitForExitAsync();
        // Exit codes 0 and 3010 both count as success, and any other code throws.
        if (process.ExitCode != 0 && process.ExitCode != 3010)
        {
            throw new InvalidOperationException($"Installer exited with code {process.ExitCode}.");
        }
    }
}
