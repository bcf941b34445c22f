/*
 * Keeps the conversation scrolled to the bottom as messages change, and copies the latest response
 * to the clipboard. The Messages subscription follows DataContext changes, and copy results are
 * reported through the view model's Status.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using MiroRix.Desktop.ViewModels;
using System;
using Avalonia.Threading;

namespace MiroRix.Desktop.Views;

public partial class AiAssistantView : UserControl
{
    private AiAssistantViewModel? _observed;

    public AiAssistantView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous model first, so that its collection no longer calls into
            // this view.
            if (_observed is not null) _observed.Messages.CollectionChanged -= MessagesChanged;
            _observed = DataContext as AiAssistantViewModel;
            if (_observed is not null) _observed.Messages.CollectionChanged += MessagesChanged;
        };
    }

    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.UIThread.Post(() => ConversationScroll.ScrollToEnd(), DispatcherPriority.Loaded);

    private async void CopyResponse(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AiAssistantViewModel vm || string.IsNullOrEmpty(vm.LastResponse)) return;
        try
        {
            // TopLevel is null while the view is detached, which leaves no clipboard to use.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) { vm.Status = "Presse-papiers indisponible. Sélectionnez le texte pour le copier."; return; }
            await clipboard.SetTextAsync(vm.LastResponse);
            vm.Status = "Réponse copiée dans le presse-papiers.";
        }
        catch { vm.Status = "Copie impossible. Sélectionnez le texte de la réponse pour le copier."; }
    }
}
