using System.Text;
using MiroRix.Application.Content;
using MiroRix.Application.Listings;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Infrastructure.Database.Repositories;
using MiroRix.Tests.Infrastructure;

namespace MiroRix.Tests.Application;

public sealed class ListingServicesTests : IDisposable
{
    private readonly List<TestDatabase> _databases = [];

    /// <summary>
    /// Row one holds a quoted comma, a CRLF inside a quoted field, doubled quotes and an
    /// underscored tag. The untitled row must be skipped without an error, since ImportAsync
    /// expects exactly two imports and no errors.
    /// </summary>
    private const string EtsyExport =
        "TITRE,DESCRIPTION,PRIX,CODE_DEVISE,QUANTITÉ,TAGS,MATÉRIAUX,IMAGE 1,IMAGE 2,NOM VARIATION 1,VALEURS VARIATION 1,RÉFÉRENCE\r\n"
        + "\"Mug en céramique, blanc\",\"Un mug, fait main.\r\nSecond paragraphe avec \"\"guillemets\"\".\",12.50,EUR,3,\"mug,tasse à café,cadeau_maman\",céramique,"
        + "https://i.etsystatic.com/1.jpg,https://i.etsystatic.com/2.jpg,Couleur,\"Blanc,Noir\",REF-1\r\n"
        + ",ligne sans titre,1,EUR,1,,,,,,,\r\n"
        + "Bol,Bol simple,8,EUR,1,bol,,,,,,\r\n";

    private static Stream Utf8(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Each call gets its own database, kept so that Dispose releases them all. _databases[^1] is
    /// always the latest one.
    /// </summary>
    private ListingRepository NewRepository()
    {
        _databases.Add(new TestDatabase());
        return new ListingRepository(_databases[^1].Factory);
    }

    public void Dispose() => _databases.ForEach(d => d.Dispose());

    private static async Task<List<Listing>> ListingsAsync(IListingRepository repository) =>
        (await repository.GetAllAsync()).OrderBy(l => l.Id).ToList();

    /// <summary>
    /// Any CSV passed here must yield exactly the mug and the bowl.
    /// </summary>
    private async Task<ListingRepository> ImportAsync(Stream csv)
    {
        var repository = NewRepository();
        var result = await new CsvListingImportService(repository, new ListingEditService(repository)).ImportAsync(csv);
        Assert.Empty(result.Errors);
        Assert.Equal(2, result.Imported);
        return repository;
    }

    [Fact]
    public async Task Csv_import_reads_quoted_commas_and_multiline_descriptions_then_scores_each_listing()
    {
        var repository = await ImportAsync(Utf8(EtsyExport));

        var mug = (await ListingsAsync(repository))[0];
        Assert.Equal("Mug en céramique, blanc", mug.Title);
        Assert.Equal("Un mug, fait main.\r\nSecond paragraphe avec \"guillemets\".", mug.Description);
        Assert.Equal((12.50m, "EUR", 3, "céramique", "REF-1"), (mug.Price, mug.Currency, mug.Quantity, mug.Materials, mug.ExternalReference));
        // Sorted before comparing because tag order is not asserted. "cadeau_maman" comes back
        // with a space.
        Assert.Equal(new[] { "cadeau maman", "mug", "tasse à café" }, (await repository.GetTagsAsync(mug.Id)).Select(t => t.Value).Order());
        Assert.Equal(2, (await repository.GetImagesAsync(mug.Id)).Count);
        Assert.Equal(new[] { "Blanc", "Noir" }, (await repository.GetVariationsAsync(mug.Id)).Where(v => v.PropertyName == "Couleur").Select(v => v.ValueName));
        Assert.All(await repository.GetAllAsync(), l => Assert.NotNull(l.SeoScore));
        Assert.Equal(40, mug.QualityScore); // 2 imported photos out of the 5 that give full points; other media unknown
    }

    [Fact]
    public async Task Csv_export_writes_the_etsy_header_and_listings_that_import_back_equal()
    {
        var source = await ImportAsync(Utf8(EtsyExport));
        using var exported = new MemoryStream();
        await new CsvListingExportService(source).ExportAsync(exported);

        var bytes = exported.ToArray();
        // The export starts with the UTF-8 byte order mark, which is stripped before the header is
        // parsed.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var (header, _) = CsvUtils.Parse(new StringReader(Encoding.UTF8.GetString(bytes[3..])));
        Assert.Equal(EtsyCsvMapper.CanonicalHeader, header);

        // Rewound so the re-import reads from the first byte.
        exported.Position = 0;
        var copy = await ImportAsync(exported);
        // Pairs are matched by title, not id, because the copy lives in a separate database.
        foreach (var (a, b) in (await source.GetAllAsync()).OrderBy(l => l.Title).Zip((await copy.GetAllAsync()).OrderBy(l => l.Title)))
        {
            Assert.Equal((a.Title, a.Description, a.Price, a.Currency, a.Quantity, a.Materials, a.ExternalReference),
                (b.Title, b.Description, b.Price, b.Currency, b.Quantity, b.Materials, b.ExternalReference));
            Assert.Equal((await source.GetTagsAsync(a.Id)).Select(t => t.Value), (await copy.GetTagsAsync(b.Id)).Select(t => t.Value));
            Assert.Equal((await source.GetImagesAsync(a.Id)).Select(i => i.Url), (await copy.GetImagesAsync(b.Id)).Select(i => i.Url));
            Assert.Equal((await source.GetVariationsAsync(a.Id)).Select(v => (v.PropertyName, v.ValueName)),
                (await copy.GetVariationsAsync(b.Id)).Select(v => (v.PropertyName, v.ValueName)));
        }
    }

    [Fact]
    public async Task Bulk_edit_previews_without_writing_then_applies_a_price_change_and_a_tag_replacement()
    {
        var repository = await ImportAsync(Utf8(EtsyExport));
        var service = new BulkEditService(repository);
        // Assumes a fresh database numbers the mug 1 and the bowl 2, in file order.
        int[] ids = [1, 2];

        var preview = await service.PreviewAsync(ids, new BulkAction(BulkActionType.PriceChangePercent, NumberValue: 10));
        // +10 %: 12.50 × 1.1 = 13.75 and 8.00 × 1.1 = 8.80, shown with two decimals.
        Assert.Equal(new[] { ("Prix", "12.50", "13.75"), ("Prix", "8.00", "8.80") },
            preview.Select(p => (p.FieldAffected, p.CurrentValue, p.NewValue)));
        // The preview must leave the stored price unchanged.
        Assert.Equal(12.50m, (await repository.GetByIdAsync(1))!.Price);

        Assert.Equal(2, await service.ApplyAsync(ids, new BulkAction(BulkActionType.PriceChangePercent, NumberValue: 10)));
        Assert.Equal(new[] { 13.75m, 8.80m }, (await ListingsAsync(repository)).Select(l => l.Price));
        // The latest database, the one this repository writes to.
        using var db = _databases[^1].Create();
        Assert.All(db.ListingVersions, v => Assert.Equal("bulk-editor", v.ChangeSource));

        // Replacing a tag: only the listing that carries it is previewed and changed.
        Assert.Single(await service.PreviewAsync(ids, new BulkAction(BulkActionType.RemoveTag, "mug")));
        Assert.Equal(1, await service.ApplyAsync(ids, new BulkAction(BulkActionType.RemoveTag, "mug")));
        // Added to both listings, and stored with the underscore turned into a space.
        Assert.Equal(2, await service.ApplyAsync(ids, new BulkAction(BulkActionType.AddTag, "mug_blanc")));
        Assert.Equal(new[] { "cadeau maman", "mug blanc", "tasse à café" }, (await repository.GetTagsAsync(1)).Select(t => t.Value).Order());
        Assert.Equal(new[] { "bol", "mug blanc" }, (await repository.GetTagsAsync(2)).Select(t => t.Value).Order());
        Assert.Equal(4, db.SeoAudits.Count(a => a.ListingId == 1)); // import + each applied change rescored
    }

    [Fact]
    public async Task Tags_are_normalized_and_an_overlong_tag_is_refused_on_save()
    {
        // Underscores become spaces, runs of spaces collapse, and the ends are trimmed.
        Assert.Equal("bijou argent fin", TagNormalizer.Normalize("  bijou__argent   fin "));
        // Blanks are dropped. Duplicates are compared case-insensitively and the first spelling is
        // kept ("Mug blanc").
        Assert.Equal(new[] { "Mug blanc", "tasse" }, TagNormalizer.NormalizeMany(["Mug_blanc", "mug  blanc", " ", "tasse"]));

        var repository = await ImportAsync(Utf8(EtsyExport));
        // The single tag is 43 characters. The save must throw and leave the bowl's existing tag
        // as it was.
        var input = new ListingUpdateInput("Bol", "", 8m, 1, ["bol en grès émaillé fait main pour la soupe"]);
        await Assert.ThrowsAsync<ArgumentException>(() => new ListingEditService(repository).SaveAsync(2, input));
        Assert.Equal("bol", Assert.Single(await repository.GetTagsAsync(2)).Value);
    }

    [Fact]
    public void Html_description_drops_scripts_and_unsafe_links_and_keeps_allowed_markup()
    {
        var html = "<p>Mug <strong>fait main</strong><script>alert(1)</script></p><ul><li>350 ml</li></ul>"
            + "<a href=\"javascript:alert(1)\" onclick=\"x()\">piège</a><a href=\"https://www.etsy.com/shop/x\">boutique</a><iframe src=\"https://x\"></iframe>";

        // The script and iframe go entirely. The javascript: href and onclick are stripped but the
        // link text stays, and the https link is kept.
        Assert.Equal("<p>Mug <strong>fait main</strong></p><ul><li>350 ml</li></ul><a>piège</a><a href=\"https://www.etsy.com/shop/x\">boutique</a>",
            HtmlDescriptionService.Sanitize(html));
        // Plain text passes through with a bare < and & escaped.
        Assert.Equal("3 &lt; 4 &amp; plus", HtmlDescriptionService.Sanitize("3 < 4 & plus"));
    }
}
