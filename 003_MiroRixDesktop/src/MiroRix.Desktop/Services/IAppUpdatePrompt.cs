/*
 * A contract with one awaitable method that takes an AppRelease to present.
 */
using MiroRix.Application.Updates;

namespace MiroRix.Desktop.Services;

public interface IAppUpdatePrompt
{
    Task ShowAsync(AppRelease release);
}
