/*
 * Declares a synchronous call that opens a Uri and returns nothing.
 */
namespace MiroRix.Desktop.Services;

public interface IExternalBrowser
{
    void Open(Uri uri);
}
