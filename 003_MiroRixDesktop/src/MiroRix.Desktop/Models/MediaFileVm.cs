/*
 * Tracks one media file through processing in a selectable list. It is built from a source
 * MediaInfo and a preview path, and starts checked, "pending" and "À traiter". Once processing
 * sets Result, OnResultChanged re-announces the properties computed from it, so the result view
 * updates.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using MiroRix.Application.Media;

namespace MiroRix.Desktop.Models;

public partial class MediaFileVm : ObservableObject
{
    private readonly string _originalPreview;

    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    [ObservableProperty]
    public partial string State { get; set; }

    [ObservableProperty]
    public partial string Status { get; set; }

    [ObservableProperty]
    public partial MediaInfo? Result { get; set; }

    [ObservableProperty]
    public partial string? ResultPreview { get; set; }

    public MediaInfo Source { get; }

    public string Name => Path.GetFileName(Source.Path);

    /// <summary>
    /// Built on each read; an absolute local path becomes a file: URI string that image controls
    /// can load.
    /// </summary>
    public string OriginalPreview => new Uri(_originalPreview).AbsoluteUri;

    public bool HasResult => Result is not null;

    public string ResultDetails => Result is null
        ? "Le résultat apparaîtra après traitement."
        : $"{Result.DimensionsDisplay} · {Result.SizeDisplay}";

    public string DifferenceDisplay => Result is null
        ? "—"
        : $"{(1 - (double)Result.Bytes / Math.Max(1, Source.Bytes)) * 100:+0.0;-0.0;0} % de réduction";

    public MediaFileVm(MediaInfo source, string preview)
    {
        _originalPreview = preview;
        Source = source;
        // New files start selected, so a batch run covers them unless unchecked.
        IsChecked = true;
        State = "pending";
        Status = "À traiter";
    }

    /// <summary>
    /// The generated Result setter only notifies for Result itself, so dependent computed
    /// properties are raised here by hand.
    /// </summary>
    partial void OnResultChanged(MediaInfo? value)
    {
        OnPropertyChanged(nameof(HasResult));
        OnPropertyChanged(nameof(ResultDetails));
        OnPropertyChanged(nameof(DifferenceDisplay));
    }
}
