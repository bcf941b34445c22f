/*
 * Lets view models ask for a screen change without knowing the shell. Each Open or GoBack method
 * only raises its matching event, and the subscriber performs the navigation. Single editors carry
 * an int id and the bulk editor carries an id array. With no subscriber attached, the
 * null-conditional invoke makes the call do nothing.
 */
namespace MiroRix.Desktop.Services;

public class AppNavigator
{
    public event Action? EtsyConnectionRequested;

    public void OpenEtsyConnection() => EtsyConnectionRequested?.Invoke();

    public event Action? SettingsRequested;

    public void OpenSettings() => SettingsRequested?.Invoke();

    public event Action<int>? GuidedTitleEditorRequested;

    public void OpenGuidedTitleEditor(int id) => GuidedTitleEditorRequested?.Invoke(id);

    public event Action<int>? GuidedAltTextEditorRequested;

    public void OpenGuidedAltTextEditor(int id) => GuidedAltTextEditorRequested?.Invoke(id);

    public event Action<int>? GuidedVideoEditorRequested;

    public void OpenGuidedVideoEditor(int id) => GuidedVideoEditorRequested?.Invoke(id);

    public event Action<int>? GuidedTagsEditorRequested;

    public void OpenGuidedTagsEditor(int id) => GuidedTagsEditorRequested?.Invoke(id);

    public event Action<int>? ListingEditorRequested;

    public event Action? BackToListingsRequested;

    public event Action<int[]>? BulkEditorRequested;

    /// <summary>
    /// Subscribers get the same array instance, not a copy.
    /// </summary>
    public void OpenBulkEditor(int[] ids) => BulkEditorRequested?.Invoke(ids);

    public void OpenListingEditor(int listingId)
        => ListingEditorRequested?.Invoke(listingId);

    public void GoBackToListings() => BackToListingsRequested?.Invoke();
}
