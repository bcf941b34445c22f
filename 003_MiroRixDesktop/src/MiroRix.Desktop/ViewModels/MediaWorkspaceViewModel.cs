/*
 * Runs a photo or video batch workspace. Files come in through a picker, are probed and previewed
 * by the media processor, and are then exported one by one with shared options. The master list
 * `_allFiles` holds every loaded item. `Files` is the visible subset, which `ApplyFilter` rebuilds
 * from the search text and the state filter. `IsBusy` keeps import and export from overlapping,
 * and the shared cancellation source lets `Cancel` stop whichever batch is running.
 * `RefreshSummary` republishes the counters, the tri-state "check all" value and the process
 * command's availability after each change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Media;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

/// <summary>Espace de travail commun aux photos et aux vidéos.</summary>
public partial class MediaWorkspaceViewModel : ViewModelBase
{
    private readonly IMediaProcessor _processor;
    private readonly IMediaFilePicker _picker;
    /// <summary>
    /// Master list of every loaded file, including those the current filter hides; the summary
    /// counts, removal and export selection are all computed from it.
    /// </summary>
    private readonly List<MediaFileVm> _allFiles = [];
    /// <summary>
    /// Set only while an import or export is running and reset to null in their finally blocks, so
    /// `Cancel` does nothing between batches.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Stays true while code changes check boxes in bulk or assigns `AllChecked`. During that time
    /// the per-file handlers and `OnAllCheckedChanged` skip their work, so the updates cannot feed
    /// back into each other.
    /// </summary>
    private bool _settingChecks;
    public bool IsVideo { get; }
    public bool IsPhoto => !IsVideo;
    public bool EngineAvailable => _processor.IsAvailable;
    public string Title => IsVideo ? "Studio Vidéos" : "Studio Photos";
    public string Subtitle => IsVideo
        ? "Préparez vos vidéos produit : compression, extrait et export MP4."
        : "Des photos plus légères, des dimensions maîtrisées et vos originaux conservés.";
    public string FormatNotice => IsVideo ? "MP4 · H.264 · Traitement local" : "JPEG · PNG · WebP · Traitement local";
    public string ImportLabel => IsVideo ? "＋  Ajouter des vidéos" : "＋  Ajouter des photos";
    public List<string> Formats { get; } = ["WebP", "JPEG", "PNG"];
    public List<int> Dimensions { get; } = [640, 1080, 1600, 2000, 2560, 4096];
    public List<string> Filters { get; } = ["Tous les fichiers", "À traiter", "Terminés", "Erreurs"];
    public ObservableCollection<MediaFileVm> Files { get; } = [];

    [ObservableProperty] private MediaFileVm? _selectedFile;
    [ObservableProperty] private string _searchText = "";
    /// <summary>
    /// Each change of `IsBusy` re-evaluates these commands. `CancelCommand` is not listed and has
    /// no guard, so it stays usable during a batch.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChooseOutputCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _filter = "Tous les fichiers";
    [ObservableProperty] private bool? _allChecked = false;
    [ObservableProperty] private string _format = "WebP";
    [ObservableProperty] private int _quality = 80;
    [ObservableProperty] private int _maxDimension;
    [ObservableProperty] private bool _removeAudio = true;
    [ObservableProperty] private bool _trimVideo = true;
    [ObservableProperty] private decimal _startSeconds;
    [ObservableProperty] private decimal _durationSeconds = 15m;
    [ObservableProperty] private string _outputDirectory = "";
    [ObservableProperty] private string _status = "Ajoutez des fichiers pour commencer.";
    [ObservableProperty] private double _progress;
    public int TotalCount => _allFiles.Count;
    /// <summary>
    /// Counts results across all loaded files, not only the visible ones.
    /// </summary>
    public int CompletedCount => _allFiles.Count(f => f.Result is not null);
    public int SelectedCount => _allFiles.Count(f => f.IsChecked);
    public string TotalSizeDisplay => MediaInfo.FormatSize(_allFiles.Sum(f => f.Source.Bytes));
    public string SavedSizeDisplay
    {
        get
        {
            // Example: a 5 MB source exported to 3 MB adds 2 MB. A result larger than its source
            // lowers the total, and a negative total is shown as a positive size followed by "en
            // plus".
            var saved = _allFiles.Where(f => f.Result is not null).Sum(f => f.Source.Bytes - f.Result!.Bytes);
            return saved < 0 ? MediaInfo.FormatSize(-saved) + " en plus" : MediaInfo.FormatSize(saved) + " gagnés";
        }
    }
    public string SelectionDisplay => $"{SelectedCount} sélectionné(s) sur {TotalCount}";
    public bool HasSelectedFile => SelectedFile is not null;
    public bool HasFiles => Files.Count > 0;
    public string ExportFolderDisplay => string.IsNullOrEmpty(OutputDirectory)
        ? "Choisissez où enregistrer vos résultats"
        : OutputDirectory;

    public MediaWorkspaceViewModel(bool isVideo, IMediaProcessor processor, IMediaFilePicker picker)
    {
        IsVideo = isVideo;
        _processor = processor;
        _picker = picker;
        MaxDimension = isVideo ? 1080 : 2000;
        if (!EngineAvailable)
        {
            Status = "FFmpeg et FFprobe sont nécessaires pour utiliser les outils médias.";
        }
    }

    private bool CanInteract() => !IsBusy;
    /// <summary>
    /// `SelectedCount` raises no notification of its own, so `RefreshSummary` calls
    /// `ProcessCommand.NotifyCanExecuteChanged` to keep this check current.
    /// </summary>
    private bool CanProcess() => !IsBusy && EngineAvailable && SelectedCount > 0;

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ImportAsync()
    {
        if (!EngineAvailable)
        {
            Status = "Installez FFmpeg et FFprobe dans le PATH puis relancez l'application.";
            return;
        }
        var paths = await _picker.PickMediaAsync(IsVideo);
        await AddFilesAsync(paths);
    }

    /// <summary>
    /// Returns at once if a batch is already running; the call is not queued. Duplicates,
    /// unsupported extensions and files that fail probing or preview creation are counted as
    /// skipped.
    /// </summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        if (IsBusy) return;
        IsBusy = true;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        int added = 0, skipped = 0;
        try
        {
            foreach (var path in paths)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // The check runs against `_allFiles` as it grows, so a path repeated within the
                // same call is also skipped. Paths are compared case-insensitively.
                if (_allFiles.Any(f => string.Equals(f.Source.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    skipped++;
                    continue;
                }
                // Lowercasing lets ".JPG" match. A path with no extension gives an empty string
                // and is skipped.
                var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                var allowed = IsVideo
                    ? new[] { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".mpeg" }
                    : new[] { ".jpg", ".jpeg", ".png", ".webp" };
                if (!allowed.Contains(extension)) { skipped++; continue; }
                Status = $"Lecture de {System.IO.Path.GetFileName(path)}…";
                try
                {
                    var info = await _processor.ProbeAsync(path, cancellation.Token);
                    var preview = await _processor.CreatePreviewAsync(path, cancellation.Token);
                    var file = new MediaFileVm(info, preview);
                    // Refreshes the summary when the user toggles a single box, but not during
                    // bulk changes guarded by `_settingChecks`.
                    file.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(MediaFileVm.IsChecked) && !_settingChecks) RefreshSummary();
                    };
                    _allFiles.Add(file);
                    added++;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so cancellation ends the whole loop instead of being counted as a
                    // skipped file.
                    throw;
                }
                catch
                {
                    // Une image corrompue ou un média non lisible ne doit jamais bloquer tout le lot.
                    skipped++;
                }
            }
            // Example: 3 added and 1 skipped gives "3 fichier(s) ajouté(s) · 1 ignoré(s) : …".
            Status = $"{added} fichier(s) ajouté(s)" +
                     (skipped > 0 ? $" · {skipped} ignoré(s) : doublon, format non pris en charge ou fichier illisible." : ". Prêt pour le traitement.");
        }
        catch (OperationCanceledException)
        {
            Status = "Ajout interrompu. Les fichiers déjà chargés sont conservés.";
        }
        finally
        {
            // The finally block also runs after cancellation. Files loaded before the stop stay in
            // the list and are shown.
            _cancellation = null;
            IsBusy = false;
            ApplyFilter();
            // Selects the first visible file only when nothing is selected yet.
            SelectedFile ??= Files.FirstOrDefault();
            RefreshSummary();
        }
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private async Task ChooseOutputAsync()
    {
        var folder = await _picker.PickOutputDirectoryAsync();
        if (folder is not null) OutputDirectory = folder;
    }

    [RelayCommand(CanExecute = nameof(CanProcess))]
    private async Task ProcessAsync()
    {
        // With no folder set, the user is prompted. If the picker returns nothing, the export
        // stops below.
        if (string.IsNullOrEmpty(OutputDirectory)) await ChooseOutputAsync();
        if (string.IsNullOrEmpty(OutputDirectory))
        {
            Status = "Choisissez un dossier d'export pour continuer.";
            return;
        }
        // The start must not be negative. The duration is checked only when trimming is on.
        if (IsVideo && (StartSeconds < 0 || (TrimVideo && DurationSeconds <= 0)))
        {
            Status = "Vérifiez le début et la durée de l'extrait.";
            return;
        }
        // Snapshot of the checked files taken once, including those hidden by the filter. Checking
        // boxes during the run does not change the batch.
        var pending = _allFiles.Where(f => f.IsChecked).ToList();
        // The start offset is `StartSeconds` only when `TrimVideo` is on, otherwise 0. A duration
        // is passed only for video with trimming on, otherwise null.
        var options = new MediaExportOptions(
            IsVideo, Format, Quality, MaxDimension, RemoveAudio,
            TrimVideo ? (double)StartSeconds : 0,
            IsVideo && TrimVideo ? (double)DurationSeconds : null);
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        // `IsBusy` is raised only after validation, so the early returns above leave the commands
        // untouched.
        IsBusy = true;
        Progress = 0;
        int completed = 0, failed = 0;
        try
        {
            foreach (var file in pending)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                file.State = "processing";
                file.Status = "Traitement…";
                // Example: the third file of five, after one success and one failure, shows
                // "Traitement 3/5".
                Status = $"Traitement {completed + failed + 1}/{pending.Count} · {file.Name}";
                try
                {
                    var result = await _processor.ExportAsync(file.Source.Path, OutputDirectory, options, cancellation.Token);
                    file.Result = result;
                    completed++;
                    file.State = "done";
                    // A video gets the warning label when it lasts under 5 s or over 15.1 s,
                    // exceeds 100,000,000 bytes, or has a shorter side under 500 px. For example,
                    // a 720×480 export is flagged because 480 < 500.
                    file.Status = IsVideo && (result.Duration < 5 || result.Duration > 15.1 || result.Bytes > 100_000_000 || Math.Min(result.Width, result.Height) < 500)
                        ? "Exporté · à vérifier pour Etsy"
                        : "Exporté";
                    try
                    {
                        var preview = await _processor.CreatePreviewAsync(result.Path, cancellation.Token);
                        // The preview path is turned into an absolute file URI string for display.
                        file.ResultPreview = new Uri(preview).AbsoluteUri;
                    }
                    // Un aperçu raté ne doit jamais faire échouer un export déjà terminé.
                    catch (OperationCanceledException) { throw; }
                    catch { file.Status += " · aperçu indisponible"; }
                }
                catch (OperationCanceledException)
                {
                    // A file whose export finished keeps its "done" state and result even if
                    // cancellation hits during its preview.
                    if (file.State != "done") { file.State = "pending"; file.Status = "Annulé"; }
                    throw;
                }
                catch (Exception ex)
                {
                    file.State = "error";
                    // Messages of `InvalidOperationException` are shown as they are; any other
                    // exception gets a generic message.
                    file.Status = ex is InvalidOperationException ? ex.Message : "Échec du traitement. Vérifiez le fichier et le dossier d'export.";
                    failed++;
                }
                // Example: 2 of 4 files handled, successful or failed, gives 50.
                Progress = 100.0 * (completed + failed) / pending.Count;
                RefreshSummary();
            }
            Status = $"{completed} export(s) terminé(s) · {failed} échec(s). Les originaux sont conservés.";
        }
        catch (OperationCanceledException)
        {
            Status = $"Traitement annulé. {completed} export(s) terminé(s) conservé(s).";
        }
        finally
        {
            _cancellation = null;
            IsBusy = false;
            ApplyFilter();
            RefreshSummary();
        }
    }

    /// <summary>
    /// Signals the running batch. The loops notice it at their next token check or awaited call.
    /// </summary>
    [RelayCommand] private void Cancel() => _cancellation?.Cancel();

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private void RemoveSelected()
    {
        // Removes checked files even when the filter hides them. Files on disk are not touched.
        _allFiles.RemoveAll(f => f.IsChecked);
        SelectedFile = null;
        ApplyFilter();
        RefreshSummary();
        Status = "Fichiers retirés de la liste. Aucun fichier sur disque n'a été supprimé.";
    }

    [RelayCommand(CanExecute = nameof(CanInteract))]
    private void Clear()
    {
        _allFiles.Clear();
        SelectedFile = null;
        ApplyFilter();
        RefreshSummary();
        Status = "Liste vidée. Vos fichiers restent sur disque.";
    }

    [RelayCommand] private void OpenOriginal() => OpenFile(SelectedFile?.Source.Path);
    [RelayCommand] private void OpenResult() => OpenFile(SelectedFile?.Result?.Path);

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Does nothing when the folder does not exist. Shell execution opens it with the system's
        // file browser.
        try { if (Directory.Exists(OutputDirectory)) Process.Start(new ProcessStartInfo(OutputDirectory) { UseShellExecute = true }); }
        catch { Status = "Impossible d'ouvrir le dossier d'export."; }
    }

    private void OpenFile(string? path)
    {
        try
        {
            if (path is null || !File.Exists(path)) { Status = "Fichier introuvable."; return; }
            // Shell execution lets the operating system pick the application associated with the
            // file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { Status = "Impossible d'ouvrir ce fichier. Vérifiez qu'une application est associée à son format."; }
    }

    partial void OnSelectedFileChanged(MediaFileVm? value) => OnPropertyChanged(nameof(HasSelectedFile));
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnFilterChanged(string value) => ApplyFilter();

    partial void OnAllCheckedChanged(bool? value)
    {
        // Null is the indeterminate value set by `RefreshSummary` for a mixed selection; ignoring
        // it keeps the boxes as they are. Only visible files are changed.
        if (_settingChecks || value is null) return;
        _settingChecks = true;
        foreach (var file in Files) file.IsChecked = value == true;
        _settingChecks = false;
        RefreshSummary();
    }

    partial void OnOutputDirectoryChanged(string value) => OnPropertyChanged(nameof(ExportFolderDisplay));

    /// <summary>
    /// Rebuilds `Files` from `_allFiles`. An empty `SearchText` matches every name, and an unknown
    /// filter value keeps every state.
    /// </summary>
    private void ApplyFilter()
    {
        var selected = SelectedFile;
        Files.Clear();
        foreach (var file in _allFiles.Where(f =>
                     f.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) &&
                     Filter switch
                     {
                         "À traiter" => f.State == "pending",
                         "Terminés" => f.State == "done",
                         "Erreurs" => f.State == "error",
                         _ => true
                     }))
        {
            Files.Add(file);
        }
        // Keeps the previous selection if it is still visible; otherwise falls back to the first
        // visible file, or null.
        SelectedFile = selected is not null && Files.Contains(selected) ? selected : Files.FirstOrDefault();
        OnPropertyChanged(nameof(HasFiles));
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        foreach (var p in new[] { nameof(TotalCount), nameof(CompletedCount), nameof(SelectedCount), nameof(TotalSizeDisplay), nameof(SavedSizeDisplay), nameof(SelectionDisplay) })
            OnPropertyChanged(p);
        _settingChecks = true;
        // Computed over visible files only, while `SelectedCount` counts all files. Example: 3
        // visible files with 2 checked gives null, the mixed state. `_settingChecks` makes
        // `OnAllCheckedChanged` ignore this assignment.
        AllChecked = Files.Count == 0 ? false : Files.All(f => f.IsChecked) ? true : Files.All(f => !f.IsChecked) ? false : null;
        _settingChecks = false;
        ProcessCommand.NotifyCanExecuteChanged();
    }
}
