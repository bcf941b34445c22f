/*
 * Code-behind for the listing editor: it sets the tag and suggestion list templates, keeps the
 * view subscribed to the view model's section-focus requests, and handles the save and copy
 * buttons. Before saving or copying, the view pulls the description editor's text into the view
 * model with CommitAsync, so the view model works on the current text. Errors are caught and shown
 * through StatusMessage instead of being rethrown.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MiroRix.Application.Content;
using MiroRix.Desktop.ViewModels;

namespace MiroRix.Desktop.Views;

public partial class ListingEditorView : UserControl
{
    /// <summary>
    /// The view model this view is currently subscribed to, kept so its handler can be removed
    /// before another one is attached.
    /// </summary>
    private ListingEditorViewModel? _sectionFocusSource;

    public ListingEditorView()
    {
        InitializeComponent();
        TagList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)EditorTemplates.TagPanel(null!));
        TagList.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)EditorTemplates.TagChip(null!));
        SuggestionList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control?)EditorTemplates.SuggestionCard(null!));

        // Both events call ConnectSectionFocus, which unsubscribes before subscribing, so repeated
        // calls leave exactly one handler on the current view model.
        DataContextChanged += (_, _) => ConnectSectionFocus();
        AttachedToVisualTree += (_, _) => ConnectSectionFocus();
        // Once detached, this view stops receiving focus requests.
        DetachedFromVisualTree += (_, _) => {
            if (_sectionFocusSource is not null) _sectionFocusSource.SectionFocusRequested -= FocusSection;
            _sectionFocusSource = null;
        };
    }

    private void ConnectSectionFocus()
    {
        if (_sectionFocusSource is not null) _sectionFocusSource.SectionFocusRequested -= FocusSection;
        _sectionFocusSource = DataContext as ListingEditorViewModel;
        if (_sectionFocusSource is not null) _sectionFocusSource.SectionFocusRequested += FocusSection;
    }

    private void FocusSection(string section)
    {
        // Any section name not listed maps to null and is ignored.
        Control? target = section switch {
            "save" => SaveButton,
            "title" => TitleInput,
            "description" => DescriptionEditor,
            "tags" => TagInput,
            "media" => MediaGalleryControl,
            "quantity" => QuantityInput,
            _ => null
        };
        if (target is null) return;
        // The control is scrolled into view first so that it is visible when it takes focus.
        target.BringIntoView();
        target.Focus();
    }
    private async void SaveListing(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ListingEditorViewModel vm) return;
        try
        {
            vm.EditDescription = await DescriptionEditor.CommitAsync();
            // When saving is blocked, overlong tags are reported first, then duplicate tags; in
            // any other case an ongoing save is assumed.
            if (!vm.SaveCommand.CanExecute(null))
            {
                vm.StatusMessage = vm.HasOverlongTags ? "Raccourcissez les tags qui dépassent 30 caractères avant d'enregistrer." : vm.HasDuplicateTags ? "Retirez les doublons de tags affichés en rouge avant d'enregistrer." : "Enregistrement déjà en cours.";
                return;
            }

            await vm.SaveCommand.ExecuteAsync(null);
        }
        catch
        {
            // Any failure in the commit or the save ends here, and the editor keeps its content.
            vm.StatusMessage = "Enregistrement impossible. Votre texte reste disponible dans l'éditeur.";
        }
    }
    private async void CopyDescriptionHtml(object? sender, RoutedEventArgs e) => await CopyAsync(html: true);

    private async void CopyDescriptionText(object? sender, RoutedEventArgs e) => await CopyAsync(html: false);

    private async Task CopyAsync(bool html)
    {
        if (DataContext is not ListingEditorViewModel vm) return;
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // With no top-level or clipboard, the method returns without setting a status message.
            if (clipboard is null) return;
            vm.EditDescription = await DescriptionEditor.CommitAsync();
            // The HTML copy is sanitized with media and relative links disallowed; the text copy
            // is the plain-text conversion.
            await clipboard.SetTextAsync(html ? HtmlDescriptionService.Sanitize(vm.EditDescription, allowMediaAndRelativeLinks: false) : HtmlDescriptionService.ToPlainText(vm.EditDescription));

            vm.StatusMessage = html ? "Code HTML copié." : "Texte de la description copié.";
        }
        catch
        {
            vm.StatusMessage = "Impossible de copier la description.";
        }
    }
}
