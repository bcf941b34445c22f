/*
 * Hosts the feedback form and gives its view model the platform services it needs: closing the
 * window, picking attachments, saving a draft and copying to the clipboard. The view-model
 * constructor plugs these methods into the view model as delegates and starts its initialization
 * when the window opens. Picked files are read fully into memory and tagged with a content type
 * taken from their extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Valtavex.Feedback.Avalonia.ViewModels;
using Valtavex.Feedback.Core.Models;

namespace Valtavex.Feedback.Avalonia.Views;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model reaches dialogs and the clipboard only through these delegates. Its
    /// initialization runs on the Opened event rather than in this constructor.
    /// </summary>
    public FeedbackWindow(FeedbackFormViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose = Close;
        vm.PickAttachments = PickAttachmentsAsync;
        vm.SaveTextFile = SaveTextFileAsync;
        vm.CopyToClipboard = CopyToClipboardAsync;
        Opened += async (_, _) => await vm.InitializeAsync();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private async Task<IReadOnlyList<FeedbackAttachment>> PickAttachmentsAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choisir un fichier à joindre",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images et textes")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.txt", "*.log" }
                }
            }
        });
        // If the picker returns no files, the loop does nothing and an empty list is returned.
        var result = new List<FeedbackAttachment>();
        foreach (var file in files)
        {
            try
            {
                // Each file is copied whole into a byte array. If one file fails to read, only
                // that file is skipped.
                await using var stream = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                result.Add(new FeedbackAttachment
                {
                    FileName = file.Name,
                    ContentType = GuessContentType(file.Name),
                    Content = ms.ToArray()
                });
            }
            catch
            {
                // Une pièce jointe illisible est ignorée plutôt que de bloquer l'envoi.
            }
        }

        return result;
    }

    private async Task<bool> SaveTextFileAsync(string suggestedName, string content)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exporter le brouillon",
            SuggestedFileName = suggestedName,
            DefaultExtension = "json"
        });
        // A null result means the dialog was dismissed. Returning false lets the caller tell a
        // cancelled save from a successful one.
        if (file is null)
        {
            return false;
        }

        await using var stream = await file.OpenWriteAsync();
        // The writer is disposed before the stream, so buffered text is flushed before the stream
        // closes.
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(content);
        return true;
    }

    private async Task CopyToClipboardAsync(string text)
    {
        // When no clipboard is available, the copy silently does nothing.
        var clipboard = Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// The extension is lowercased before matching. "Shot.PNG" gives ".png", which maps to
    /// image/png. A file with no extension gives "", which falls through to
    /// application/octet-stream.
    /// </summary>
    private static string GuessContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".txt" or ".log" => "text/plain",
        _ => "application/octet-stream"
    };
}
