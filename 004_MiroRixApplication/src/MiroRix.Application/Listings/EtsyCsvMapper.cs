namespace MiroRix.Application.Listings;

/// <summary>
/// Enregistrement du CSV Etsy de fiches annonce (format canonique,
/// 37 colonnes). Chaque propriete
/// correspond a un nom de colonne du fichier — le mapping par NOM (et non par
/// position) est la convention du projet.
/// </summary>
public class EtsyCsvListingRecord
{
    public string Titre { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Prix { get; set; } = "0";
    public string? CodeDevise { get; set; }
    public string? Quantite { get; set; } = "0";
    public string? Tags { get; set; }
    public string? Materiaux { get; set; }
    /// <summary>Images 1 a 20, dans l'ordre des colonnes IMAGE 1..IMAGE 20.</summary>
    public string[] Images { get; set; } = new string[20];
    public string? NomVariation1 { get; set; }
    public string? ValeursVariation1 { get; set; }
    public string? NomVariation2 { get; set; }
    public string? ValeursVariation2 { get; set; }
    public string? NomVariation3 { get; set; }
    public string? ValeursVariation3 { get; set; }
    public string? Reference { get; set; }
}

/// <summary>
/// Conversion d'une ligne CSV (en-tete du fichier + valeurs, dans l'ordre des
/// colonnes) en <see cref="EtsyCsvListingRecord"/> et inversement.
/// </summary>
public static class EtsyCsvMapper
{
    /// <summary>
    /// Colonnes canoniques, dans l'ordre du fichier. Les colonnes
    /// « TYPE VARIATION » sont intercalees entre les
    /// colonnes NOM/VALEURS pour respecter l'ordre du fichier d'origine.
    /// </summary>
    public static readonly string[] CanonicalHeader =
    [
        "TITRE", "DESCRIPTION", "PRIX", "CODE_DEVISE", "QUANTITÉ", "TAGS", "MATÉRIAUX",
        .. Enumerable.Range(1, 20).Select(i => $"IMAGE {i}"),
        "TYPE VARIATION 1", "NOM VARIATION 1", "VALEURS VARIATION 1",
        "TYPE VARIATION 2", "NOM VARIATION 2", "VALEURS VARIATION 2",
        "TYPE VARIATION 3", "NOM VARIATION 3", "VALEURS VARIATION 3",
        "RÉFÉRENCE"
    ];

    /// <summary>
    /// Construit un enregistrement a partir d'une ligne, colonne par NOM (tolere
    /// l'absence de la colonne ou des colonnes en moins en fin de ligne).
    /// </summary>
    public static EtsyCsvListingRecord FromRow(List<string> header, List<string> row)
    {
        // Headers are matched trimmed and case-insensitive. If two headers share a name, the first
        // occurrence wins.
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < header.Count; i++)
        {
            var name = header[i].Trim();
            if (!index.ContainsKey(name)) index[name] = i;
        }

        // An absent column or a row shorter than the header gives null, so the defaults below
        // apply: Titre "", Prix "0", Quantite "0".
        string? Col(string column) => index.TryGetValue(column, out var i) && i < row.Count ? row[i] : null;

        var record = new EtsyCsvListingRecord
        {
            Titre = Col("TITRE") ?? string.Empty,
            Description = Col("DESCRIPTION"),
            Prix = Col("PRIX") ?? "0",
            CodeDevise = Col("CODE_DEVISE"),
            Quantite = Col("QUANTITÉ") ?? "0",
            Tags = Col("TAGS"),
            Materiaux = Col("MATÉRIAUX"),
            NomVariation1 = Col("NOM VARIATION 1"),
            ValeursVariation1 = Col("VALEURS VARIATION 1"),
            NomVariation2 = Col("NOM VARIATION 2"),
            ValeursVariation2 = Col("VALEURS VARIATION 2"),
            NomVariation3 = Col("NOM VARIATION 3"),
            ValeursVariation3 = Col("VALEURS VARIATION 3"),
            Reference = Col("RÉFÉRENCE")
        };
        // This fills the 20-slot array created by the initializer. An absent IMAGE column leaves
        // null in its slot, and ToRow writes that as "".
        for (var i = 0; i < record.Images.Length; i++)
            record.Images[i] = Col($"IMAGE {i + 1}")!;
        return record;
    }

    /// <summary>
    /// Ligne conforme au format canonique Etsy, dans l'ordre des colonnes.
    /// </summary>
    public static List<string> ToRow(EtsyCsvListingRecord r)
    {
        // Order and count must match CanonicalHeader: 7 fields + 20 images + 3×3 variation columns
        // + reference = 37 values.
        var row = new List<string>
        {
            r.Titre,
            r.Description ?? "",
            r.Prix,
            r.CodeDevise ?? "",
            r.Quantite,
            r.Tags ?? "",
            r.Materiaux ?? "",
        };
        // ElementAtOrDefault always yields exactly 20 image columns. A shorter array is padded
        // with "", and extra entries are ignored.
        row.AddRange(Enumerable.Range(0, 20).Select(i => r.Images.ElementAtOrDefault(i) ?? ""));
        // FromRow never reads the TYPE VARIATION columns. They are always written empty, so their
        // values do not survive a read-then-write.
        row.Add(""); // TYPE VARIATION 1
        row.Add(r.NomVariation1 ?? "");
        row.Add(r.ValeursVariation1 ?? "");
        row.Add(""); // TYPE VARIATION 2
        row.Add(r.NomVariation2 ?? "");
        row.Add(r.ValeursVariation2 ?? "");
        row.Add(""); // TYPE VARIATION 3
        row.Add(r.NomVariation3 ?? "");
        row.Add(r.ValeursVariation3 ?? "");
        row.Add(r.Reference ?? "");
        return row;
    }
}
