/*
 * Code-behind for a media gallery control. Each button's DataContext is a MediaGalleryItem, and
 * the control's own DataContext is a ListingMediaGalleryVm. The photo and alt-text handlers build
 * modal windows in code and show them over the owning Window. The delete handlers await delegates
 * supplied by the view model, and video playback passes the URI to the operating system shell. The
 * handlers are async void, so failures are caught and written to the view model's StatusMessage
 * instead of being rethrown.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MiroRix.Desktop.Localization;
using MiroRix.Desktop.Models;
using UiText = MiroRix.Desktop.Localization.UiText;

namespace MiroRix.Desktop.Controls;

public partial class ListingMediaGallery : UserControl
{
    /// <summary>
    /// Caps the alt-text TextBox input and is the denominator of the live counter, e.g. "42/150".
    /// </summary>
    private const int AltTextMaxLength = 150;

    public ListingMediaGallery()
    {
        InitializeComponent();
    }

    private async void OpenPhoto(object? sender, RoutedEventArgs e)
    {
        // ShowDialog needs an owner Window, so nothing opens when the control is hosted in a top
        // level that is not a Window or when the item has no image URI.
        if (sender is not Button { DataContext: MediaGalleryItem item } ||
            !item.TryImageUri(out var imageUri) ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var image = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(16)
        };
        // The image loads asynchronously from the URI string, so the viewer can appear before the
        // picture arrives.
        AsyncImageLoader.ImageLoader.SetSource(image, imageUri.ToString());

        var closeButton = new Button
        {
            Content = UiText.Translate("Fermer"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12)
        };

        // The caption row is sized to its text, the image fills the remaining height and the close
        // button sits at the bottom; the caption gets no SetRow call, so it falls into row 0 by
        // default.
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };
        panel.Children.Add(new TextBlock
        {
            Text = UiText.Translate(item.Label),
            Foreground = Brushes.White,
            FontSize = 18,
            Margin = new Thickness(16)
        });
        Grid.SetRow(image, 1);
        panel.Children.Add(image);
        Grid.SetRow(closeButton, 2);
        panel.Children.Add(closeButton);

        // The size is 90% of the owner's client area, capped at 1100x800; an owner of 1000x700
        // gives a 900x630 viewer.
        var viewer = new Window
        {
            Title = UiText.Translate(item.Label),
            Content = panel,
            Background = new SolidColorBrush(Color.Parse("#17191F")),
            Width = Math.Min(1100, owner.ClientSize.Width * 0.9),
            Height = Math.Min(800, owner.ClientSize.Height * 0.9),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true
        };
        closeButton.Click += (_, _) => viewer.Close();
        viewer.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape)
            {
                return;
            }

            // Marking the key handled stops Escape from reaching other handlers once the viewer
            // closes.
            args.Handled = true;
            viewer.Close();
        };
        await viewer.ShowDialog(owner);
    }

    private async void EditAltText(object? sender, RoutedEventArgs e)
    {
        // If the view model supplies no UpdateAltTextAsync delegate, clicking the edit button does
        // nothing.
        if (sender is not Button { DataContext: MediaGalleryItem item } ||
            DataContext is not ListingMediaGalleryVm gallery ||
            gallery.UpdateAltTextAsync is null ||
            TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        var textBox = new TextBox
        {
            Text = item.AltText ?? "",
            PlaceholderText = UiText.Translate("Décrivez cette photo…"),
            AcceptsReturn = false,
            MaxLength = AltTextMaxLength,
            Width = 320
        };
        var counter = new TextBlock
        {
            Text = $"{textBox.Text.Length}/{AltTextMaxLength}",
            FontSize = 10,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        textBox.TextChanged += (_, _) =>
        {
            // Text can be null after clearing and counts as 0. MaxLength stops typing past the
            // limit, so the crimson colour appears only at exactly 150 characters.
            var length = textBox.Text?.Length ?? 0;
            counter.Text = $"{length}/{AltTextMaxLength}";
            counter.Foreground = length >= AltTextMaxLength ? Brushes.Crimson : Brushes.Gray;
        };

        var save = new Button
        {
            Content = UiText.Translate("Enregistrer"),
            Classes = { "primary" },
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button
        {
            Content = UiText.Translate("Annuler"),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(cancel);
        actions.Children.Add(save);

        var content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 8
        };
        content.Children.Add(new TextBlock
        {
            Text = UiText.Translate("Texte alternatif"),
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.Black
        });
        content.Children.Add(textBox);
        content.Children.Add(counter);
        content.Children.Add(actions);

        var window = new Window
        {
            Title = UiText.Translate("Texte alternatif"),
            Content = content,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        cancel.Click += (_, _) => window.Close();
        save.Click += async (_, _) =>
        {
            // Both buttons stay disabled while the update is pending, which blocks a second save
            // or a cancel. On success the dialog closes. On any exception the message is set and
            // the buttons are re-enabled, leaving the typed text in place for a retry.
            save.IsEnabled = false;
            cancel.IsEnabled = false;
            try
            {
                await gallery.UpdateAltTextAsync(item, textBox.Text ?? "");
                window.Close();
            }
            catch
            {
                gallery.StatusMessage = "Impossible d’enregistrer le texte alternatif. Réessayez.";
                save.IsEnabled = true;
                cancel.IsEnabled = true;
            }
        };
        await window.ShowDialog(owner);
    }

    private async void DeletePhoto(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.DataContext is not MediaGalleryItem item ||
            DataContext is not ListingMediaGalleryVm gallery ||
            gallery.DeletePhotoAsync is null)
        {
            return;
        }

        // Disabling the clicked button blocks repeated deletes of the same item; the finally block
        // re-enables it whether the delegate succeeds or throws.
        button.IsEnabled = false;
        try
        {
            await gallery.DeletePhotoAsync(item);
        }
        catch
        {
            gallery.StatusMessage = "Impossible de supprimer la photo. Réessayez.";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void DeleteVideo(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.DataContext is not MediaGalleryItem item ||
            DataContext is not ListingMediaGalleryVm gallery ||
            gallery.DeleteVideoAsync is null)
        {
            return;
        }

        // Uses the same disable, await and re-enable pattern as photo deletion, with the video
        // delegate and its own failure message.
        button.IsEnabled = false;
        try
        {
            await gallery.DeleteVideoAsync(item);
        }
        catch
        {
            gallery.StatusMessage = "Impossible de supprimer la vidéo. Réessayez.";
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void OpenVideo(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: MediaGalleryItem item } ||
            !item.TryVideoUri(out var uri))
        {
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the URI with its default handler
            // rather than trying to run it as an executable. A failure is reported only when the
            // control's DataContext is the gallery view model.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            if (DataContext is ListingMediaGalleryVm gallery)
                gallery.StatusMessage = "Impossible d’ouvrir cette vidéo. Réessayez après synchronisation.";
        }
    }
}
