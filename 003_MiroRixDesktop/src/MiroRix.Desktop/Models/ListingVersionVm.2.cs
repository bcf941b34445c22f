/*
 * Holds one recorded change to a listing field for display. Every settable property raises
 * PropertyChanged on assignment so bound views refresh, while Id, ListingId and CanRestore are
 * fixed at initialization.
 */
using System.ComponentModel;

namespace MiroRix.Desktop.Models;

public sealed class ListingVersionVm : INotifyPropertyChanged
{
    public long Id { get; init; }
    public long? ListingId { get; init; }
    public string? ListingTitle { get; set => Set(ref field, value); }
    public string? FieldName { get; set => Set(ref field, value); }
    public string? OldValue { get; set => Set(ref field, value); }
    public string? NewValue { get; set => Set(ref field, value); }
    public string? ChangeSource { get; set => Set(ref field, value); }
    public DateTimeOffset CreatedAt { get; set => Set(ref field, value); }
    public bool CanRestore { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the event on every assignment, even an unchanged value, using the calling property's
    /// name.
    /// </summary>
    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
