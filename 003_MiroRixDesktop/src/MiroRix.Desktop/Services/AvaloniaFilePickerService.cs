/*
 * Opens the platform file pickers to choose a CSV file to import or a place to export one. A local
 * path is returned, or null when the picker is cancelled or no storage provider is available.
 */
using Avalonia.Platform.Storage;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Services;

public class AvaloniaFilePickerService : IFilePickerService
{
    private readonly TopLevelProvider _topLevelProvider;

    public AvaloniaFilePickerService(TopLevelProvider topLevelProvider)
    {
        _topLevelProvider = topLevelProvider;
    }

    /// <summary>
    /// A new filter is built on each access, so its label is translated at that moment.
    /// </summary>
    private static FilePickerFileType CsvType => new(UiText.Translate("Fichier CSV", null))
    {
        Patterns = ["*.csv"],
    };

    public async Task<string?> PickCsvToOpenAsync()
    {
        var provider = _topLevelProvider.Current?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var result = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText.Translate("Importer un export Etsy (CSV)", null),
            AllowMultiple = false,
            FileTypeFilter = [CsvType],
        });

        // Only one file can be selected, and an empty result means nothing was chosen.
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    public async Task<string?> PickCsvToSaveAsync(string suggestedFileName)
    {
        var provider = _topLevelProvider.Current?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var result = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UiText.Translate("Exporter les annonces (CSV)", null),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "csv",
            FileTypeChoices = [CsvType],
        });

        // A null result from the save picker gives null back to the caller.
        return result?.Path.LocalPath;
    }
}
