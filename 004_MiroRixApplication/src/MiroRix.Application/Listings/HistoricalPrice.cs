using System.Globalization;

namespace MiroRix.Application.Listings;

/// <summary>
/// Parsing du prix stocke dans l'historique des modifications d'une fiche
/// (ancienne/nouvelle valeur d'une entree de champ « Prix »).
/// </summary>
public static class HistoricalPrice
{
    /// <summary>
    /// Convertit la valeur d'historique en prix numerique. Accepte le point et la virgule
    /// comme separateur decimal ; retourne false si la valeur n'est pas un
    /// prix exploitable (vide, texte libre, etc.).
    /// </summary>
    public static bool TryParse(string? value, out decimal price)
        => decimal.TryParse(value?.Replace(',', '.'),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out price);
}
