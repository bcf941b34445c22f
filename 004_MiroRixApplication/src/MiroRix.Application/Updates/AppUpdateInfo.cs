namespace MiroRix.Application.Updates;

/// <summary>Release publiée : version disponible, URL d'installateur et notes, avec l'empreinte SHA-256 de l'installateur.</summary>
public sealed record AppRelease(string Version, string Url, string? ReleaseNotes = null, string? Sha256 = null);

/// <summary>Résultat d'une vérification de mise à jour. <see cref="Failed"/> : la vérification a échoué (réseau, source invalide).</summary>
public sealed record AppUpdateResult(bool IsUpdateAvailable, AppRelease? Release = null, bool Failed = false);

/// <summary>Avancement d'un téléchargement d'installateur : octets reçus et total éventuel, porté en continu jusqu'au 100 %.</summary>
public sealed record UpdateDownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>Pourcentage (0–100) du téléchargement, ou <c>null</c> si le total est inconnu.</summary>
    public double? Percentage => TotalBytes > 0 ? Math.Min(100d, BytesReceived * 100d / TotalBytes.Value) : null;
}

/// <summary>Installateur téléchargé : chemin local et empreinte SHA-256, prêts pour la vérification d'intégrité avant lancement.</summary>
public sealed record DownloadedAppUpdate(string FilePath, string Sha256);
