/*
 * Runs the shared media workspace with isVideo false and passes the injected processor and picker
 * straight to the base constructor.
 */
using MiroRix.Application.Media;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

public sealed class PhotosViewModel : MediaWorkspaceViewModel
{
    public PhotosViewModel(IMediaProcessor processor, IMediaFilePicker picker)
        : base(isVideo: false, processor, picker) { }
}
