/*
 * Shared base that gives deriving view models the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MiroRix.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject;
