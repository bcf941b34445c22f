/*
 * Writes every listing as a row of an Etsy-style CSV to the caller's stream, starting with a
 * header row from EtsyCsvMapper.CanonicalHeader. For each listing it fetches tags, rank-ordered
 * image URLs and variations, then fills an EtsyCsvListingRecord that EtsyCsvMapper.ToRow and
 * CsvUtils.FormatRecord turn into a line. The writer emits a UTF-8 BOM and leaves the stream open,
 * so the caller still owns the stream and must dispose it.
 */
using MiroRix.Domain.Interfaces;

namespace MiroRix.Application.Listings;

/// <summary>
/// Export CSV (UTF-8 BOM, séparateur virgule, Etsy Shop Manager).
/// </summary>
public class CsvListingExportService
{
    private readonly IListingRepository _listingRepository;

    public CsvListingExportService(IListingRepository listingRepository)
    {
        _listingRepository = listingRepository;
    }

    /// <summary>
    /// Exporte toutes les fiches en CSV Etsy (UTF-8 BOM).
    /// </summary>
    public async Task ExportAsync(Stream outputStream)
    {
        // UTF-8 with BOM
        await using var writer = new StreamWriter(outputStream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true), leaveOpen: true);

        // Écrire header
        await writer.WriteLineAsync(CsvUtils.FormatRecord(EtsyCsvMapper.CanonicalHeader));

        // All listings are loaded at once, followed by three repository calls per listing.
        var listings = await _listingRepository.GetAllAsync();

        foreach (var listing in listings)
        {
            // Récupérer tags
            var tagsRaw = await _listingRepository.GetTagsAsync(listing.Id);
            var tags = tagsRaw.Select(t => t.Value).ToList();

            // Récupérer images
            var imagesRaw = await _listingRepository.GetImagesAsync(listing.Id);
            var images = imagesRaw.OrderBy(i => i.Rank).Select(i => i.Url).ToList();

            // Récupérer variations
            var variations = await _listingRepository.GetVariationsAsync(listing.Id);

            // Price and quantity use the invariant culture, so the decimal separator is a period
            // on any machine.
            var record = new EtsyCsvListingRecord
            {
                Titre = listing.Title,
                Description = listing.Description,
                Prix = listing.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                CodeDevise = listing.Currency,
                Quantite = listing.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Tags = string.Join(",", tags),
                Materiaux = listing.Materials,
                Reference = listing.ExternalReference
            };

            // Images
            for (int i = 0; i < record.Images.Length; i++)
            {
                // Slots past the last image get null, and images beyond the array length are not
                // exported.
                record.Images[i] = images.ElementAtOrDefault(i);
            }

            // Variations (max 3 en CSV)
            var variationsGrouped = variations.GroupBy(v => v.PropertyName).Take(3).ToList();
            // GroupBy keeps the order in which property names first appear, so the first three
            // properties become the three variation columns. Each property's values are joined
            // with commas, and any further properties are dropped.
            if (variationsGrouped.Count > 0)
            {
                record.NomVariation1 = variationsGrouped[0].Key;
                record.ValeursVariation1 = string.Join(",", variationsGrouped[0].Select(v => v.ValueName));
            }
            if (variationsGrouped.Count > 1)
            {
                record.NomVariation2 = variationsGrouped[1].Key;
                record.ValeursVariation2 = string.Join(",", variationsGrouped[1].Select(v => v.ValueName));
            }
            if (variationsGrouped.Count > 2)
            {
                record.NomVariation3 = variationsGrouped[2].Key;
                record.ValeursVariation3 = string.Join(",", variationsGrouped[2].Select(v => v.ValueName));
            }

            // The writer is flushed when the await using disposes it at the end of the method.
            await writer.WriteLineAsync(CsvUtils.FormatRecord(EtsyCsvMapper.ToRow(record)));
        }
    }
}
