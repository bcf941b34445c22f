/*
 * Declares async pickers for several media files, with a flag to choose videos, and for a nullable
 * output folder.
 */
namespace MiroRix.Desktop.Services;

public interface IMediaFilePicker
{
    Task<IReadOnlyList<string>> PickMediaAsync(bool videos);

    Task<string?> PickOutputDirectoryAsync();
}
