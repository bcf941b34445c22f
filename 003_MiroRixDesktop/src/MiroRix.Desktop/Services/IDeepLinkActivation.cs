/*
 * A contract that exposes one event handing a Uri to its subscribers.
 */
namespace MiroRix.Desktop.Services;

public interface IDeepLinkActivation
{
    event Action<Uri> Activated;
}
