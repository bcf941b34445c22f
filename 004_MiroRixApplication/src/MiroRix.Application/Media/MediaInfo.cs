namespace MiroRix.Application.Media;

/// <summary>
/// Fichier média lu ou produit par le processeur : chemin, poids, dimensions et durée (0 pour une photo).
/// </summary>
public record MediaInfo(string Path, long Bytes, int Width, int Height, double Duration)
{
    public string DimensionsDisplay => Duration > 0
        ? $"{Width} × {Height} px · {Duration:0.0} s"
        : $"{Width} × {Height} px";

    public string SizeDisplay => FormatSize(Bytes);

    /// <summary>
    /// Sizes use 1024-based steps. 500 gives "500 o" and 1536 gives "1.5 Ko", with the decimal
    /// separator taken from the current culture.
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} o",
        < 1024 * 1024 => $"{bytes / 1024d:0.#} Ko",
        < 1024L * 1024 * 1024 => $"{bytes / (1024d * 1024):0.#} Mo",
        _ => $"{bytes / (1024d * 1024 * 1024):0.##} Go",
    };
}
