/*
 * Runs the shared media workspace with isVideo true and passes the injected processor and picker
 * straight to the base constructor.
 */
using MiroRix.Application.Media;
using MiroRix.Desktop.Services;

namespace MiroRix.Desktop.ViewModels;

public sealed class VideosViewModel : MediaWorkspaceViewModel
{
    public VideosViewModel(IMediaProcessor processor, IMediaFilePicker picker)
        : base(isVideo: true, processor, picker) { }
}
