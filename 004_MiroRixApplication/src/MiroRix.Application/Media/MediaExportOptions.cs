namespace MiroRix.Application.Media;

/// <summary>
/// Options d'export audio/vidéo défini par l'utilisateur côté UI.
/// </summary>
public record MediaExportOptions(
    bool IsVideo,
    string Format,
    int Quality,
    int MaxDimension,
    bool RemoveAudio,
    double StartSeconds,
    double? DurationSeconds
);
