/*
 * Declares an awaitable step that installs an already downloaded app update.
 */
using MiroRix.Application.Updates;

namespace MiroRix.Desktop.Services;

public interface IUpdateInstallerLauncher
{
    Task InstallAsync(DownloadedAppUpdate update);
}
