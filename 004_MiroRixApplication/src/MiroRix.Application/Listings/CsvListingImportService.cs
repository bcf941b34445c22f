using System.Globalization;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Application.Listings;

/// <summary>
/// Cas d'utilisation de l'import d'un export CSV Etsy de fiches
/// annonce (format canonique). Lit le fichier en detectant les BOM,
/// parse chaque ligne, verifie la coherence du format (colonne TITRE presente), cree les
/// fiches (titre, description, prix, tags, visuels), puis recalcule leurs scores.
/// Pas de metriques de performance : l'import ne fournit que l'etat courant.
/// </summary>
public class CsvListingImportService
{
    private readonly IListingRepository _listingRepository;
    private readonly ListingEditService _editService;

    public CsvListingImportService(IListingRepository listingRepository, ListingEditService editService)
    {
        _listingRepository = listingRepository;
        _editService = editService;
    }

    public async Task<CsvImportResult> ImportAsync(Stream csvStream)
    {
        using var reader = new StreamReader(csvStream,
            System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        // The header row comes back separately from the data rows.
        var (header, rows) = CsvUtils.Parse(reader);
        var errors = new List<CsvImportRowError>();
        var items = new List<ListingImportItem>();

        // Verification du format : un export Etsy canonique contient la
        // colonne TITRE. Si elle est absente, la premiere ligne
        // serait silencieusement perdue comme ligne d'entete — le flux refuse
        // l'import au lieu de tronquer les donnees.
        if (header.Count == 0 || !header.Any(h => h.Trim().Equals("TITRE", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add(new CsvImportRowError(1,
                "Colonne TITRE introuvable — ce n'est pas un export Etsy valide " +
                "(format attendu : TITRE, DESCRIPTION, PRIX, CODE_DEVISE, QUANTITÉ, " +
                "TAGS, MATÉRIAUX, IMAGE 1..20, ...)."));
            return new CsvImportResult(0, errors);
        }

        for (var idx = 0; idx < rows.Count; idx++)
        {
            var rowNum = idx + 2; // 1 = entete, 2..N = donnees
            try
            {
                var record = EtsyCsvMapper.FromRow(header, rows[idx]);
                // Rows with a blank title are skipped without being counted as errors.
                if (string.IsNullOrWhiteSpace(record.Titre)) continue;
                items.Add(ToImportItem(record));
            }
            catch (Exception ex)
            {
                // A row that fails to map records an error with its file line number, and the
                // import continues with the next row.
                errors.Add(new CsvImportRowError(rowNum, ex.Message));
            }
        }

        var shop = await _listingRepository.GetOrCreateDefaultShopAsync();
        var imported = await _listingRepository.ImportAsync(shop, items);

        // Scoring SEO/qualite pour les fiches nouvelles (les plus recentes).
        var created = (await _listingRepository.GetByCatalogAsync(ListingCatalog.Csv))
            .OrderByDescending(l => l.Id).Take(imported);
        // Listings are rescored one at a time, each with its own audit.
        foreach (var l in created) await _editService.RescoreAsync(l.Id);

        return new CsvImportResult(imported, errors);
    }

    private static ListingImportItem ToImportItem(EtsyCsvListingRecord record)
    {
        // Price and quantity fall back to 0 when blank or unparseable. The currency defaults to
        // EUR when the field is blank.
        var listing = new Listing
        {
            Title = record.Titre.Trim(),
            Description = record.Description,
            Price = ParseDecimal(record.Prix),
            Currency = string.IsNullOrWhiteSpace(record.CodeDevise) ? "EUR" : record.CodeDevise.Trim(),
            Quantity = ParseInt(record.Quantite),
            Materials = record.Materiaux,
            ExternalReference = record.Reference
        };

        // A tag field of "a, b,,c" gives ["a", "b", "c"].
        var tags = (record.Tags ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Blank image URLs are dropped and the column order is kept.
        var images = record.Images.Where(url => !string.IsNullOrWhiteSpace(url)).Select(url => url).ToList();

        // Variations 1, 2, 3 (paires nom/valeurs, valeurs separees par virgule).
        var variations = new List<(string, string)>();
        AddVariations(variations, record.NomVariation1, record.ValeursVariation1);
        AddVariations(variations, record.NomVariation2, record.ValeursVariation2);
        AddVariations(variations, record.NomVariation3, record.ValeursVariation3);

        return new ListingImportItem(listing, tags, images, variations);
    }

    private static void AddVariations(List<(string, string)> target, string? name, string? values)
    {
        // A variation needs both a name and values. "Taille" with "S, M" adds ("Taille", "S") and
        // ("Taille", "M").
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(values)) return;
        foreach (var v in values.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            target.Add((name.Trim(), v));
        }
    }

    /// <summary>
    /// This uses the invariant culture with NumberStyles.Number. "12.50" gives 12.50, and "," is
    /// read as a thousands separator, so "12,50" gives 1250.
    /// </summary>
    private static decimal ParseDecimal(string? value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0;

    private static int ParseInt(string? value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
}
