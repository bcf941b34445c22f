/*
 * Media work on local paths: a flag for availability, probing a file for its info, building a
 * preview that returns a string, and exporting with options into a directory.
 */
namespace MiroRix.Application.Media;

public interface IMediaProcessor
{
    bool IsAvailable { get; }
    Task<MediaInfo> ProbeAsync(string path, CancellationToken cancellationToken);
    Task<string> CreatePreviewAsync(string path, CancellationToken cancellationToken);
    Task<MediaInfo> ExportAsync(string path, string outputDirectory, MediaExportOptions options, CancellationToken cancellationToken);
}
