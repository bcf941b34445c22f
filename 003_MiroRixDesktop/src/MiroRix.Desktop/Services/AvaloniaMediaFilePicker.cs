/*
 * Opens the platform file and folder pickers through the window held by TopLevelProvider and turns
 * the chosen items into local paths. Both methods give up early when no window or storage provider
 * is available, returning an empty list or null.
 */
using Avalonia.Platform.Storage;
using MiroRix.Desktop.Localization;

namespace MiroRix.Desktop.Services;

public class AvaloniaMediaFilePicker : IMediaFilePicker
{
    private readonly TopLevelProvider _topLevelProvider;

    public AvaloniaMediaFilePicker(TopLevelProvider provider)
    {
        _topLevelProvider = provider;
    }

    public async Task<IReadOnlyList<string>> PickMediaAsync(bool videos)
    {
        var files = _topLevelProvider.Current?.StorageProvider;
        if (files is null)
            return [];

        var options = new FilePickerOpenOptions
        {
            Title = UiText.Translate(videos ? "Ajouter des vidéos" : "Ajouter des photos"),
            AllowMultiple = true,
        };

        var type = new FilePickerFileType(UiText.Translate(videos ? "Vidéos" : "Photos"))
        {
            Patterns = videos ? (["*.mp4", "*.mov", "*.mkv", "*.avi", "*.webm", "*.m4v", "*.mpeg"]) : ["*.jpg", "*.jpeg", "*.png", "*.webp"]
        };
        options.FileTypeFilter = [type];

        var selected = await files.OpenFilePickerAsync(options);
        // TryGetLocalPath yields null for items without a local file path, and OfType<string>
        // drops those, so the result may hold fewer paths than were picked.
        return selected.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> PickOutputDirectoryAsync()
    {
        var files = _topLevelProvider.Current?.StorageProvider;
        if (files is null)
            return null;

        var options = new FolderPickerOpenOptions
        {
            Title = UiText.Translate("Choisir le dossier d'export"),
            AllowMultiple = false
        };

        var folder = await files.OpenFolderPickerAsync(options);
        // A cancelled dialog returns no folder, so the result is null.
        return folder.FirstOrDefault()?.TryGetLocalPath();
    }
}
