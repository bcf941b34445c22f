// Stands in for the AsyncImageLoader.Avalonia package, which the package registry does not serve here.
// It offers what the program uses of it: the ImageLoader.Source attached property on Image (and SetSource),
// which loads a Bitmap from a file path, a file:// URI or an http(s) URL off the UI thread.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace AsyncImageLoader;

public static class ImageLoader
{
    private static readonly HttpClient Http = new();

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ImageLoader));

    static ImageLoader()
    {
        SourceProperty.Changed.AddClassHandler<Image>((image, e) => _ = LoadAsync(image, GetSource(image)));
    }

    public static string? GetSource(Image element) => element.GetValue(SourceProperty);

    public static void SetSource(Image element, string? value) => element.SetValue(SourceProperty, value);

    private static async Task LoadAsync(Image image, string? source)
    {
        image.Source = null;
        if (string.IsNullOrWhiteSpace(source)) return;
        try
        {
            var bitmap = await Task.Run(() => LoadBitmapAsync(source));
            // A Source set while this one was loading wins.
            if (GetSource(image) == source) image.Source = bitmap;
        }
        catch (Exception)
        {
            // An image that cannot be read or fetched stays empty.
        }
    }

    private static async Task<Bitmap> LoadBitmapAsync(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.IsFile)
            return new Bitmap(uri?.LocalPath ?? source);
        if (uri.Scheme is not ("http" or "https"))
            throw new NotSupportedException(uri.Scheme);
        var bytes = await Http.GetByteArrayAsync(uri);
        return new Bitmap(new MemoryStream(bytes));
    }
}
