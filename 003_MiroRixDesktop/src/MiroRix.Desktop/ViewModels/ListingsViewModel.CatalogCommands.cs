/*
 * Command handlers for the listings screen: media uploads to Etsy for the selected row,
 * duplicating and deleting local listings, CSV import and export, restoring a field version, view
 * toggles, and the filter pipeline that rebuilds the visible page. Most local mutations finish
 * with ReloadAsync, which simply calls LoadAsync. ApplyFilter narrows _allRows through stacked
 * filters, sorts, cuts one page into Listings and keeps the previous selection when it is still on
 * that page. Upload and CSV commands hold IsBusy while they run, clear it in finally, and report
 * failures through StatusMessage instead of rethrowing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiroRix.Application.Etsy;
using MiroRix.Application.Listings;
using MiroRix.Application.Scoring;
using MiroRix.Desktop.Models;
using MiroRix.Desktop.Services;
using MiroRix.Domain.Interfaces;
using Serilog;
using static MiroRix.Application.Scoring.EtsySeoScoringService;

namespace MiroRix.Desktop.ViewModels;

public partial class ListingsViewModel : ViewModelBase
{
    /// <summary>Publie une photo sur l'annonce sélectionnée (upload vers Etsy, en écriture).</summary>
    [RelayCommand]
    private async Task UploadPhotoToSelectedAsync()
    {
        var row = SelectedRow;
        // The row must carry a remote id, and both the gateway and the media picker must be
        // present; otherwise the command returns without any message.
        if (row?.RemoteId is not { } remoteId || _gateway is null || _mediaPicker is null)
        {
            return;
        }

        // This photo command passes false to the picker; the video command passes true.
        var files = await _mediaPicker.PickMediaAsync(false);
        if (files.Count == 0)
        {
            return;
        }

        // IsBusy is only raised after a non-empty pick, so cancelling the picker never flips the
        // busy state.
        IsBusy = true;
        try
        {
            var session = await LoadWritableSessionAsync();
            if (session is null)
            {
                // Returning here still runs the finally block, so IsBusy is reset even when no
                // writable session is available.
                return;
            }

            // Ranks continue after the photos already in the gallery: with 3 photos shown and 2
            // files picked, the uploads get ranks 4 and 5.
            var rank = MediaGallery.Photos.Count + 1;
            foreach (var file in files)
            {
                // Files are sent one after another; if one fails, the remaining ones are skipped,
                // while those already sent stay on Etsy.
                await _gateway.UploadListingImageAsync(session, remoteId, file, rank++, altText: null!, CancellationToken.None);
            }

            StatusMessage = $"{(files.Count == 1 ? "Photo envoyée" : $"{files.Count} photos envoyées")} sur Etsy pour « {row.Title} ». Synchronisez votre boutique (page Synchronisation) pour l'afficher ici et recalculer le score Qualité.";
        }
        catch (EtsyGatewayException exception)
        {
            // Gateway exceptions carry a message that is shown as is; any other exception falls
            // through to the generic message below.
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "L'envoi de la photo à Etsy n'a pas abouti.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Publie une vidéo de visuel sur l'annonce sélectionnée (upload vers Etsy, en écriture).</summary>
    [RelayCommand]
    private async Task UploadVideoToSelectedAsync()
    {
        var row = SelectedRow;
        if (row?.RemoteId is not { } remoteId || _gateway is null || _mediaPicker is null)
        {
            return;
        }

        var files = await _mediaPicker.PickMediaAsync(true);
        if (files.Count == 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var session = await LoadWritableSessionAsync();
            if (session is null)
            {
                return;
            }

            foreach (var file in files)
            {
                // As with photos, uploads are sequential and the first failure stops the loop; no
                // rank is passed for videos.
                await _gateway.UploadListingVideoAsync(session, remoteId, file, CancellationToken.None);
            }

            StatusMessage = $"{(files.Count == 1 ? "Vidéo envoyée" : $"{files.Count} vidéos envoyées")} sur Etsy pour « {row.Title} ». Synchronisez votre boutique (page Synchronisation) pour l'afficher ici.";
        }
        catch (EtsyGatewayException exception)
        {
            StatusMessage = exception.Message;
        }
        catch
        {
            StatusMessage = "L'envoi de la vidéo à Etsy n'a pas abouti.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DuplicateListingAsync(ListingRowVm? row)
    {
        // The demo limit is checked before the null row check. With a limit of 10 and 10 rows
        // loaded, duplication is refused.
        if (IsDemoMode && DemoWorkspace is { } demoWorkspace && _allRows.Count >= demoWorkspace.ListingLimit)
        {
            StatusMessage = $"La démo contient au maximum {demoWorkspace.ListingLimit} annonces.";
            return;
        }

        if (row is null)
        {
            return;
        }

        // The copy is created in the repository, and the reload brings it into _allRows and the
        // visible page.
        await _listingRepository.DuplicateAsync(row.Id);
        await ReloadAsync();
        StatusMessage = $"« {row.Title} » dupliquée.";
    }

    [RelayCommand]
    private async Task DeleteListingAsync(ListingRowVm? row)
    {
        if (row is null)
        {
            return;
        }

        var confirmed = await _dialogService.ConfirmAsync(
            "Supprimer l'annonce ?",
            $"« {row.Title} » sera supprimée de la base locale. Cette action est irréversible (mais tu peux la ré-importer depuis ton CSV Etsy).",
            "Supprimer",
            isDestructive: true);
        if (!confirmed)
        {
            return;
        }

        // The row is deleted first, and the selection is cleared when it pointed at the deleted
        // listing, so the detail pane does not keep showing a removed row.
        await _listingRepository.DeleteAsync(row.Id);
        if (SelectedRow?.Id == row.Id)
        {
            SelectedRow = null;
        }

        await ReloadAsync();
        StatusMessage = $"« {row.Title} » supprimée.";
    }

    [RelayCommand]
    private void ToggleHistory()
    {
        IsHistoryVisible = !IsHistoryVisible;
    }

    [RelayCommand]
    private void ToggleSeoDetails()
    {
        IsSeoDetailsVisible = !IsSeoDetailsVisible;
    }

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        // Picking a stock filter clears any attention filter. A null or unrecognised filter name
        // falls back to All.
        AttentionFilterValue = ListingAttentionFilter.None;
        ActiveFilter = Enum.TryParse<StockFilter>(filter, out var f) ? f : StockFilter.All;
    }

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        var path = await _filePicker.PickCsvToOpenAsync();
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Import en cours...";
        try
        {
            // The stream stays open until the end of the try block, so it is disposed only after
            // the reload has finished.
            await using var stream = File.OpenRead(path);
            var result = await _importService.ImportAsync(stream);
            // Each failing row is logged. The message has three cases: no errors, errors with
            // nothing imported (showing the first reason), or a mix such as "8 annonce(s)
            // importée(s), 2 ligne(s) en erreur".
            foreach (var error in result.Errors) Log.Warning("Import CSV, ligne {Row} : {Reason}", error.RowNumber, error.Reason);
            StatusMessage = result.Errors.Count == 0
                ? $"{result.Imported} annonce(s) importée(s) avec succès."
                : result.Imported == 0 ? $"Échec de l'import : {result.Errors[0].Reason}"
                : $"{result.Imported} annonce(s) importée(s), {result.Errors.Count} ligne(s) en erreur (voir journal).";
            // Reload runs only when the import itself did not throw; an exception goes straight to
            // the failure message.
            await ReloadAsync();
        }
        catch (Exception exception)
        {
            StatusMessage = $"Échec de l'import : {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        var path = await _filePicker.PickCsvToSaveAsync("annonces-seo-studio.csv");
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // File.Create overwrites any existing file at the chosen path.
            await using var stream = File.Create(path);
            await _exportService.ExportAsync(stream);
            StatusMessage = $"Export terminé : {Path.GetFileName(path)}";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Échec de l'export : {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RestoreVersionAsync(ListingVersionVm? version)
    {
        if (version is null || !version.CanRestore)
        {
            return;
        }

        // The field's old value is written back and the list is reloaded. The detail view is
        // reloaded only when the restored listing is the one selected.
        await _editService.RestoreFieldAsync(version.ListingId, version.FieldName, version.OldValue);
        await ReloadAsync();
        if (SelectedRow?.Id == version.ListingId)
        {
            await LoadDetailAsync(version.ListingId);
        }

        StatusMessage = $"Champ « {version.FieldName} » restauré.";
    }

    /// <summary>
    /// Public hook that lets tutorial code refresh the list through the same reload path.
    /// </summary>
    public Task RefreshTutorialResultsAsync() => ReloadAsync();

    private Task ReloadAsync() => LoadAsync();

    private void ApplyFilter(bool resetPage = true)
    {
        // Each stage wraps the previous query, so every filter is ANDed and nothing is evaluated
        // until ToList after sorting.
        IEnumerable<ListingRowVm> filtered = _allRows;

        // Rows whose Attention is null never match these filters because of the ?? false. Repeated
        // titles are diagnosed from the title itself, not from an Attention flag.
        filtered = AttentionFilterValue switch
        {
            ListingAttentionFilter.MissingTags => filtered.Where(r => r.Attention?.MissingTags ?? false),
            ListingAttentionFilter.MissingAltText => filtered.Where(r => r.Attention?.MissingAltText ?? false),
            ListingAttentionFilter.MissingVideos => filtered.Where(r => r.Attention?.MissingVideo ?? false),
            ListingAttentionFilter.RepeatedTitles => filtered.Where(r => DiagnoseTitleRepetition(r.Title).Evidence is not null),
            ListingAttentionFilter.UnclearTitles => filtered.Where(r => r.Attention?.UnclearTitle ?? false),
            ListingAttentionFilter.UnknownAltText => filtered.Where(r => r.Attention?.UnknownAltText ?? false),
            ListingAttentionFilter.UnknownVideos => filtered.Where(r => r.Attention?.UnknownVideo ?? false),
            _ => filtered
        };

        filtered = ActiveFilter switch
        {
            StockFilter.InStock => filtered.Where(r => !r.IsOutOfStock),
            StockFilter.LowStock => filtered.Where(r => r.IsLowStock),
            StockFilter.OutOfStock => filtered.Where(r => r.IsOutOfStock),
            _ => filtered
        };

        // Boundaries: a score of 80 counts as Good, 60 as Medium and 59 as Low.
        filtered = ScoreFilterValue switch
        {
            ScoreFilter.Good => filtered.Where(r => r.Score is >= 80),
            ScoreFilter.Medium => filtered.Where(r => r.Score is >= 60 and < 80),
            ScoreFilter.Low => filtered.Where(r => r.Score is < 60),
            _ => filtered
        };

        if (NoVideoOnly)
        {
            filtered = filtered.Where(r => !r.HasVideo);
        }

        if (MinPrice.HasValue)
        {
            filtered = filtered.Where(r => r.Price >= MinPrice.Value);
        }

        if (MaxPrice.HasValue)
        {
            filtered = filtered.Where(r => r.Price <= MaxPrice.Value);
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            filtered = filtered.Where(r =>
                r.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || (r.Reference?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Display labels map to stored state codes. Any other label gives null, which skips the
        // state filter; the comparison ignores case.
        var state = StatusSelection switch
        {
            "Importée" => "importe",
            "Brouillon" => "draft",
            "Active" => "active",
            "Expirée" => "expired",
            "Inactive" => "inactive",
            "Vendue" => "sold_out",
            _ => null
        };

        if (state is not null)
        {
            filtered = filtered.Where(r => r.State.Equals(state, StringComparison.OrdinalIgnoreCase));
        }

        // Any section other than the "all categories" label keeps only exact, case-sensitive
        // matches.
        if (SectionSelection != "Toutes les catégories")
        {
            filtered = filtered.Where(r => r.Section == SectionSelection);
        }

        // Date bounds apply only when a period is chosen. They compare local calendar dates, so
        // both ends are inclusive: a row updated at 23:59 local time on EndDate still passes.
        if (Period != "Toutes les dates")
        {
            if (StartDate is not null)
            {
                filtered = filtered.Where(r => r.UpdatedAt.LocalDateTime.Date >= StartDate.Value.LocalDateTime.Date);
            }

            if (EndDate is not null)
            {
                filtered = filtered.Where(r => r.UpdatedAt.LocalDateTime.Date <= EndDate.Value.LocalDateTime.Date);
            }
        }

        // Best-seller mode keeps only rows that sold at least one unit, and below it replaces the
        // chosen SortBy order.
        if (BestSellersOnly)
        {
            filtered = filtered.Where(row => row.UnitsSold is > 0);
        }

        IEnumerable<ListingRowVm> orderedRows;
        if (BestSellersOnly)
        {
            orderedRows = filtered
                .OrderByDescending(row => row.UnitsSold)
                .ThenByDescending(row => row.SalesOrders)
                .ThenBy(row => row.Title, StringComparer.CurrentCultureIgnoreCase);
        }
        else
        {
            // The default sort puts the most recently updated rows first; ties on UpdatedAt are
            // broken by descending Id.
            orderedRows = SortBy switch
            {
                "Titre A → Z" => filtered.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
                "Titre Z → A" => filtered.OrderByDescending(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
                "Prix croissant" => filtered.OrderBy(r => r.Price),
                "Prix décroissant" => filtered.OrderByDescending(r => r.Price),
                "Score SEO décroissant" => filtered.OrderByDescending(r => r.Score),
                "Stock croissant" => filtered.OrderBy(r => r.Quantity),
                _ => filtered.OrderByDescending(r => r.UpdatedAt).ThenByDescending(r => r.Id)
            };
        }
        var resultRows = orderedRows.ToList();

        FilteredCount = resultRows.Count;
        // A fresh filter goes back to page 1; otherwise the current page is clamped between 1 and
        // TotalPages.
        CurrentPage = resetPage ? 1 : Math.Clamp(CurrentPage, 1, TotalPages);
        // The selection is captured before Listings is cleared, and it is restored only if that
        // same row object is on the new page.
        var selected = SelectedRow;
        Listings.Clear();

        // With PageSize 25 and page 3, rows 51 to 75 are shown. A PageSize of zero or less shows
        // every filtered row.
        var pageRows = PageSize > 0
            ? resultRows.Skip((CurrentPage - 1) * PageSize).Take(PageSize)
            : resultRows;

        foreach (var row in pageRows)
        {
            Listings.Add(row);
        }

        if (selected is not null && Listings.Contains(selected))
        {
            SelectedRow = selected;
        }

        // These display values are not assigned in this method, so change notifications are raised
        // for them explicitly before UpdateChecks runs.
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageDisplay));
        OnPropertyChanged(nameof(RangeDisplay));
        UpdateChecks();
    }
}
