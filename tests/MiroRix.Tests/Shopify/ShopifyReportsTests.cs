/*
 * Checks the report calculations over in-memory inputs: per-variant profit and its CSV, commercial
 * metrics and analytics over an order snapshot, the materials ledger with its bill of materials,
 * and the internal link graph of store pages. Each test builds its inputs inline, calls static
 * services and compares exact values, so the expected numbers follow from those inputs.
 */
using System.Globalization;
using MiroRix.Application.Shopify;

namespace MiroRix.Tests.Shopify;

public sealed class ShopifyReportsTests
{
    /// <summary>
    /// Cost profile for one variant. Passing null leaves the material cost unknown while every
    /// other figure stays the same.
    /// </summary>
    private static ShopifyVariantCostProfile Costs(decimal? material = 3m) =>
        new("gid://shopify/ProductVariant/1", material, 30m, 20m, 0m, 1m, 2m, 0.5m, 0m, 0m, 1m, 0m, 20m, new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero), "eur");

    [Fact]
    public void Profitability_takes_out_tax_and_costs_and_exports_each_row()
    {
        // 24 is read as tax-inclusive: 24 / 1.2 gives 20 of revenue and 4 of tax. Costs of 15.98
        // leave a 4.02 margin, which is 20.1% of 20, and 100 / 4.02 ≈ 24.9 is rounded up to 25
        // units.
        var result = ShopifyProfitabilityCalculator.Calculate(new(24m, true, true, Costs(), 100m, 50m));
        Assert.Equal((20m, 4m, 15.98m, 4.02m, 20.1m, 25m, "EUR"),
            (result.ReferenceRevenue, result.CollectedTax, result.VariableCosts, result.ContributionMargin, result.MarkupRate, result.BreakEvenUnits, result.CurrencyCode));
        Assert.Equal(39.08m, decimal.Round(result.TargetPrice!.Value, 2));
        // Without the material cost the result is incomplete and names the missing cost.
        // KnownVariableCosts still sums the rest: 15.98 − 3 = 12.98.
        var incomplete = ShopifyProfitabilityCalculator.Calculate(new(24m, true, true, Costs(null)));
        Assert.Equal((false, "matière"), (incomplete.IsComplete, incomplete.MissingCost));
        Assert.Equal(12.98m, ShopifyProfitabilityCalculator.KnownVariableCosts(Costs(null), 24m));

        // The first title holds quotes, which the export doubles inside its quoted cells. The
        // second row exports an incomplete result that is not saved.
        var csv = ShopifyProfitabilityCsvExportService.Build([new("Mug \"bleu\"", "Grand", "MUG-1", 24m, true, true, Costs(), result, 100m, true, 15.98m),
            new("Mug", "Petit", "MUG-2", 24m, true, true, Costs(null), incomplete, null, false, 12.98m)]).Split(Environment.NewLine);
        Assert.StartsWith("\"Mug \"\"bleu\"\"\",\"Grand\",\"MUG-1\",\"24\",\"eur\"", csv[1]);
        Assert.Contains("\"25\",\"15.98\",\"complete\",\"\"", csv[1]);
        Assert.Contains("\"incomplete-unsaved\",\"matière\"", csv[2]);
    }

    [Fact]
    public void Commercial_metrics_sales_bundles_and_csv_count_only_real_orders()
    {
        // Snapshot end time; the Order helper places each order the given number of days before
        // it.
        var now = new DateTimeOffset(2026, 5, 20, 12, 0, 0, TimeSpan.Zero);
        var mug = ShopifySeoTests.Product(1, "Mug") with { Collections = [new("gid://shopify/Collection/1", "Céramique")] };
        var bowl = ShopifySeoTests.Product(2, "Bol");
        var plate = ShopifySeoTests.Product(3, "Assiette");
        ShopifyCommercialLineItem Line(ShopifyProduct p, int units, decimal price) => new(p.Id, p.Title, units, price, "EUR");
        // Order ids join days and total, and the order's units are summed from its lines.
        ShopifyCommercialOrder Order(int daysAgo, decimal total, bool test = false, bool cancelled = false, params ShopifyCommercialLineItem[] lines) =>
            new("gid://shopify/Order/" + daysAgo + total, now.AddDays(-daysAgo), total, "EUR", lines.Sum(l => l.CurrentQuantity), test, cancelled, lines);
        // The test order and the cancelled order have to stay out of every figure below.
        var snapshot = new ShopifyCommercialSnapshot("atelier.myshopify.com", "EUR", "UTC", new DateOnly(2026, 3, 21), now, false,
        [
            Order(1, 60m, lines: [Line(mug, 2, 20m), Line(bowl, 1, 20m)]),
            Order(3, 40m, lines: [Line(mug, 1, 20m), Line(bowl, 1, 20m)]),
            Order(10, 20m, lines: [Line(mug, 1, 20m)]),
            Order(2, 999m, test: true, lines: [Line(plate, 9, 111m)]),
            Order(2, 500m, cancelled: true),
            Order(40, 100m, lines: [Line(bowl, 5, 20m)]),
        ], HasProductLineItems: true);

        // The last 7 days keep the orders from 1 and 3 days ago: 60 + 40 = 100 over 2 orders, 3 +
        // 2 = 5 units, and 50 per order.
        var week = ShopifyCommercialMetricsService.Calculate(snapshot, 7);
        Assert.Equal((100m, 2, 5, 50m, false), (week.Total, week.OrderCount, week.Units, week.AverageOrderValue, week.IsPartial));
        // 30 days give 60 + 40 + 20 = 120, against 100 from the 40-day-old order in the 30 days
        // before, which is a 20% rise.
        Assert.Equal(20m, ShopifyCommercialMetricsService.Calculate(snapshot, 30).ChangePercent);
        // Over 30 days the mug sells 2 + 1 + 1 = 4 units for 80 and the bowl 2 units for 40. The
        // plate appears only in the test order, so it is listed without sales, and only the mug's
        // collection has units.
        var sales = ShopifyCommercialAnalyticsService.CalculateProductSales(snapshot, 30, [mug, bowl, plate]);
        Assert.Equal(["Mug:4:80", "Bol:2:40"], sales.BestSellers.Select(r => $"{r.Title}:{r.Units}:{r.EstimatedLineSales:0}"));
        Assert.Equal(["Assiette"], sales.WithoutSales.Select(r => r.Title));
        Assert.Equal(("Céramique", 4), (sales.Collections.Single().Title, sales.Collections.Single().Units));
        // Mug and bowl share the 1-day and 3-day orders, holding 3 + 2 = 5 units together.
        var bundle = ShopifyCommercialAnalyticsService.CalculateProductBundles(snapshot, 30, [mug, bowl]).Bundles.Single();
        Assert.Equal(("Mug", "Bol", 2, 5), (bundle.ProductATitle, bundle.ProductBTitle, bundle.OrdersTogether, bundle.UnitsTogether));
        // The first month, which the snapshot starts partway through, is skipped; the next two
        // months hold 100 and 120.
        Assert.Equal([100m, 120m], ShopifyCommercialAnalyticsService.CalculateAdvanced(snapshot, 90).Monthly.Skip(1).Select(m => m.Total));

        // The fr-FR culture gives French weekday names. The absence of 999 shows the test order
        // stays out of the export too.
        var csv = ShopifyCommercialCsvExportService.Build(snapshot, 7, CultureInfo.GetCultureInfo("fr-FR"), [mug, bowl, plate]);
        Assert.Contains("\"day\",\"2026-05-19\",1,60", csv);
        Assert.Contains("\"weekday\",\"mardi\",1,60", csv);
        Assert.Contains("\"products_bought_together\",\"Mug + Bol\",2,", csv);
        Assert.DoesNotContain("999", csv);
    }

    [Fact]
    public void Materials_follow_the_bill_of_materials_and_keep_their_ledger()
    {
        // Clay starts at 10 kg, costing 2 with a threshold of 5. The leading "=" in its note is
        // checked in the CSV below.
        var snapshot = ShopifyMaterialsService.AddMaterial(ShopifyMaterialsSnapshot.Empty("atelier.myshopify.com"), new("clay", "Argile", "kg", 10m, 2m, 5m, "eur", "=Fournisseur"));
        snapshot = ShopifyMaterialsService.AddMaterial(snapshot, new("glaze", "Émail", "l", 1m, 20m, 0.2m, "EUR"));
        snapshot = ShopifyMaterialsService.SetBillOfMaterial(snapshot, "v1", "clay", 0.5m);
        snapshot = ShopifyMaterialsService.SetBillOfMaterial(snapshot, "v1", "glaze", 0.1m);
        // v1 needs 0.5 clay and 0.1 glaze per unit: 10 / 0.5 = 20 and 1 / 0.1 = 10, so glaze
        // limits it to 10. A variant with no bill gives null.
        Assert.Equal(10m, ShopifyMaterialsService.BuildableUnits(snapshot, "v1"));
        Assert.Null(ShopifyMaterialsService.BuildableUnits(snapshot, "v2"));

        snapshot = ShopifyMaterialsService.ChangeStock(snapshot, "glaze", 1m, "receipt-1");
        // A repeated change with the same key returns the same snapshot, so the receipt counts
        // once.
        Assert.Same(snapshot, ShopifyMaterialsService.ChangeStock(snapshot, "glaze", 1m, "receipt-1"));
        // 12 units use 6 clay and 1.2 glaze, leaving 10 − 6 = 4 and 2 − 1.2 = 0.8; 4 is under
        // clay's threshold of 5.
        snapshot = ShopifyMaterialsService.ConsumeForProduction(snapshot, "v1", 12m, "batch-1");
        Assert.Equal([4m, 0.8m], snapshot.Materials.Select(m => m.Stock));
        Assert.True(snapshot.Materials[0].IsLow);
        // Nine more units would need 4.5 clay with only 4 left. Removing clay while v1's bill uses
        // it, and adding a name that differs only in case, also throw.
        Assert.Throws<InvalidOperationException>(() => ShopifyMaterialsService.ConsumeForProduction(snapshot, "v1", 9m, "batch-2"));
        Assert.Throws<InvalidOperationException>(() => ShopifyMaterialsService.RemoveMaterial(snapshot, "clay"));
        Assert.Throws<InvalidOperationException>(() => ShopifyMaterialsService.AddMaterial(snapshot, new("c2", "argile", "kg", 0m, 1m, 0m, "EUR")));

        // Over 7 days ending a minute ahead, clay shows 10 in from its opening entry and 6 out,
        // from a starting stock of 0.
        var history = ShopifyMaterialHistoryService.Calculate(snapshot, "clay", 7, DateTimeOffset.UtcNow.AddMinutes(1), TimeZoneInfo.Utc);
        Assert.Equal((10m, 6m, 4m, 0m), (history.Inflows, history.Outflows, history.CurrentStock, history.StartingStock));
        var csv = ShopifyMaterialsCsvExportService.Build(snapshot, new Dictionary<string, string> { ["v1"] = "Mug bleu" }).Split(Environment.NewLine);
        // The currency is upper-cased, and the note gains a leading apostrophe so a spreadsheet
        // shows it as text rather than a formula.
        Assert.Equal("\"material\",\"atelier.myshopify.com\",\"EUR\",\"Argile\",\"kg\",4.0,2,5,\"'=Fournisseur\",\"\",\"\",\"\",\"\",\"\",\"\"", csv[1]);
        Assert.Contains("\"Mug bleu\",0.5,", csv[3]);
        // Each material has one opening movement, glaze has one receipt, and the batch adds one
        // production movement per material.
        Assert.Equal(["opening", "opening", "receipt", "production", "production"], csv.Where(l => l.StartsWith("\"movement\"")).Select(l => l.Split(',')[12].Trim('"')));
    }

    [Fact]
    public void Internal_links_count_edges_and_suggest_links_for_isolated_products()
    {
        // Helper for a published page whose handle is "fiche-" plus n, with the given type, body
        // and terms.
        InternalLinkContent Page(int n, string type, string html, params string[] terms) =>
            new("id" + n, "Fiche " + n, type, "fiche-" + n, html, terms, true);
        var result = ShopifyInternalLinkAnalyzer.Analyze(
        [
            Page(1, "product", "<a href=\"/products/fiche-2\">bol</a> <a href=\"https://atelier.example/collections/fiche-3?x=1\">c</a> <a href=\"/products/absente\">?</a> <a href=\"https://ailleurs.example/\">x</a> <a href=\"javascript:alert(1)\">j</a>", "grès"),
            Page(2, "product", "", "grès émaillé", "bol"),
            Page(3, "collection", "<a href=\"/collections/fiche-3\">moi</a>"),
            Page(4, "product", "", "émaillé"),
        ], new Uri("https://atelier.example/"));

        // Page 1 links to pages 2 and 3. Page 3's link to itself counts both ways, giving it 2
        // incoming and 1 outgoing, and page 4 has no links.
        Assert.Equal(["0/2", "1/0", "2/1", "0/0"], result.Nodes.Select(n => $"{n.IncomingCount}/{n.OutgoingCount}"));
        Assert.Equal("/products/absente", result.UnresolvedPaths.Single().Path);
        // The link to another host counts as external and the javascript link is ignored. The
        // absolute link on the store's own host resolves despite its query string.
        Assert.Equal((1, 1), (result.ExternalLinkCount, result.IgnoredLinkCount));
        // Each suggestion pairs two pages through a term in both lists: pages 2 and 1 share
        // "grès", and pages 4 and 2 share "émaillé".
        Assert.Equal(["id2→id1 grès", "id4→id2 émaillé"], result.Suggestions.Select(s => $"{s.SourceId}→{s.TargetId} {string.Join(' ', s.SharedTerms)}"));
        // The preview is a paragraph linking to the target's absolute URL on the base host, with
        // the target's title as its text.
        Assert.Equal("<p><a href=\"https://atelier.example/products/fiche-1\">Fiche 1</a></p>", result.Suggestions[0].HtmlPreview);
        // An http base address is refused.
        Assert.Throws<ArgumentException>(() => ShopifyInternalLinkAnalyzer.Analyze([], new Uri("http://atelier.example/")));

        // An accented handle is found from the link that points to it.
        var accented = ShopifyInternalLinkAnalyzer.Analyze(
            [Page(1, "product", "<a href=\"/products/bol-émaillé\">bol</a>"), new("id2", "Bol émaillé", "product", "bol-émaillé", "", [], true)],
            new Uri("https://atelier.example/"));
        // The link to the accented handle counts as incoming for the second page and leaves
        // nothing unresolved.
        Assert.Equal((1, 0), (accented.Nodes[1].IncomingCount, accented.UnresolvedPaths.Count));
    }
}
