// Bibliothèque Shopify : une session construite ici (celle qu'une boutique connectée aurait), la passerelle
// Shopify jouée par la doublure de stubs/StandInServer, et les services de l'application sur ce catalogue.
// Argument : l'adresse HTTPS de la doublure (par défaut https://127.0.0.1:5443).
using System.Globalization;
using MiroRix.Application.Shopify;
using MiroRix.Infrastructure.Shopify;

// Only the first command-line argument is read; the shop domain, token and scopes are fixed values
// for this session.
var session = new ShopifySession(args.FirstOrDefault() ?? "https://127.0.0.1:5443", "atelier-demo.myshopify.com",
    "shpat_atelier_demo", "write_products,read_orders");
var gateway = new ShopifyGatewayClient(new HttpClient());
var ct = CancellationToken.None;

// Catalogue : toutes les pages de produits.
var products = new List<ShopifyProduct>();
// Cursor paging: the first call passes a null cursor, and each later call passes the previous
// page's EndCursor. The loop stops on the first page whose HasNextPage is false, so three pages
// take three calls.
for (string? cursor = null; ;)
{
    var page = await gateway.ProductsAsync(session, cursor, ct);
    products.AddRange(page.Products);
    if (!page.HasNextPage) break;
    cursor = page.EndCursor;
}

// 1. Score SEO des produits, filtres du tableau de bord, collections et contenus.
Console.WriteLine("== Score SEO et tableau de bord");
// Passing null in place of a draft scores each product on its own fields.
foreach (var p in products)
    Console.WriteLine($"{p.Title} ({p.Status}) : {ShopifyDashboardQueries.Score(p, null)}/100");
// Indexing products[1] needs at least two products, or the list indexer throws. Each check prints
// "ok" or "à revoir" with its measured detail.
foreach (var check in ShopifySeoScoringService.Evaluate(products[1], null).Checks)
    Console.WriteLine($"  {products[1].Title} · {(check.Passed ? "ok" : "à revoir")} · {check.Label} · {check.Detail}");
// Duplicate SEO titles are computed once over the whole catalogue. Only the DASH_DUP_TITLE filter
// receives them; the other filters get null.
var duplicates = ShopifyDashboardQueries.DuplicateValues(products.Select(p => p.SeoTitle));
// Each filter prints the titles of its matching products, and prints nothing after the colon when
// none match.
foreach (var filter in new[] { "DASH_ACTIVE", "DASH_NO_IMAGE", "DASH_SEO_TITLE", "DASH_ALT", "DASH_DUP_TITLE", "DASH_NO_COLLECTION", "DASH_GOOD", "DASH_LOW" })
    Console.WriteLine($"{filter} : {string.Join(", ", products.Where(p => ShopifyDashboardQueries.Matches(p, filter, products, null, filter == "DASH_DUP_TITLE" ? duplicates : null)).Select(p => p.Title))}");
// A collection is scored from plain strings rather than a product, with one field passed empty.
var collection = ShopifyCollectionSeoScoringService.Evaluate("Céramique", "Céramique artisanale en grès tournée à la main", "", "Bols, mugs et assiettes en grès.");
Console.WriteLine($"Collection Céramique : {collection.Score}/100 ({collection.Bucket})");
// Content scoring takes a kind string first; here it is "articles" with two empty fields.
var article = ShopifyContentSeoScoringService.Evaluate("articles", "Entretenir sa vaisselle en grès", "", "",
    "Le grès supporte le lave-vaisselle, mais un lavage à la main garde plus longtemps l'éclat de l'émail et évite les chocs entre les pièces.");
Console.WriteLine($"Article de blog : {article.Score}/100 ({article.Bucket})");

// 2. Édition groupée (aperçu), publication d'un brouillon, lots d'ajustement de stock.
Console.WriteLine("== Édition groupée");
// The SEO title template uses a {title} placeholder, and the price percentage is passed as text.
var input = new ShopifyBulkEditInput(SeoTitleTemplate: "{title} | Atelier Démo", TagsToAdd: "fait main", PricePercent: "10", CurrencyCode: "EUR");
// Only products that pass Eligible are planned, with no existing draft. OfType drops the null
// results of Plan, so products with nothing to change are skipped.
var changes = products.Where(ShopifyDashboardQueries.Eligible).Select(p => ShopifyBulkEditPlanner.Plan(p, null, input)).OfType<ShopifyBulkEditChange>().ToList();
foreach (var change in changes)
    Console.WriteLine($"{change.BeforeTitle} : {change.ChangedFields} → « {change.Draft.SeoTitle} »");
// changes[1] needs at least two planned changes. The returned product shows what the gateway
// stored.
var updated = await gateway.UpdateAsync(session, changes[1].Draft, ct);
Console.WriteLine($"Publié : {updated.Title} · titre SEO « {updated.SeoTitle} » · prix {updated.Variants[0].Price} · mis à jour {updated.UpdatedAt}");
// Sending the same draft a second time is expected to be refused. Only ShopifyGatewayException is
// caught, so any other error ends the program.
try { await gateway.UpdateAsync(session, changes[1].Draft, ct); }
catch (ShopifyGatewayException e) { Console.WriteLine($"Même brouillon renvoyé : refus {e.Status} · {e.Message}"); }
// The first product serves the stock, profitability and materials sections below.
var mug = products[0];
var location = "gid://shopify/Location/7001";
// Each variant of this product gets one inventory row at the same location. Its quantities start
// at 4 + index, and its inventory item number is 900 + index, so the second variant gets 5 and
// 901.
var rows = mug.Variants.Select((v, i) => new ShopifyInventoryRow(mug.Id, mug.Title, v.Id, v.Title, v.Sku, true, location, "Atelier",
    4 + i, 4 + i, 0, 0, InventoryItemId: "gid://shopify/InventoryItem/" + (900 + i))).ToList();
// The null-forgiving operator assumes Plan returns a change for a stock-only input that uses these
// rows.
var stock = ShopifyBulkEditPlanner.Plan(mug, null, new ShopifyBulkEditInput(StockDelta: 6, StockLocationId: location), rows)!;
// Each batch prints the first 8 characters of its idempotency key. A change with CurrentAvailable
// 4 and Delta 6 prints "4 → 10".
foreach (var batch in stock.InventoryAdjustments!)
    Console.WriteLine($"Lot {batch.IdempotencyKey[..8]} : " + string.Join(", ", batch.Changes.Select(c => $"{c.VariantTitle} {c.CurrentAvailable} → {c.CurrentAvailable + c.Delta}")));

// 3. Commandes de la boutique.
Console.WriteLine("== Commandes");
// Only the first page of orders is read: the cursor is null and there is no paging loop, unlike
// the product catalogue.
var orders = await gateway.OrdersAsync(session, null, ct);
foreach (var order in orders.Orders)
    Console.WriteLine($"{order.Name} · {order.CustomerName} · {order.TotalAmount} {order.CurrencyCode} · {order.FulfillmentStatus} · "
        + string.Join(", ", order.LineItems.Select(l => $"{l.Quantity} × {l.Name}")));

// 4. Rentabilité d'une variante et son export CSV.
Console.WriteLine("== Rentabilité");
var variant = mug.Variants[0];
// The cost values are positional and follow the record's parameter order. The profile is stamped
// with the current UTC time and EUR.
var costs = new ShopifyVariantCostProfile(variant.Id, 3.20m, 25m, 18m, 0m, 0.90m, 1.5m, 0.25m, 0m, 0m, 0.50m, 0.30m, 20m, DateTimeOffset.UtcNow, "EUR");
// Variant prices are strings, and the invariant culture parses a value like "18.00" the same way
// whatever the machine's culture.
var price = decimal.Parse(variant.Price, CultureInfo.InvariantCulture);
// The 45 matches the "prix pour 45 %" label printed below.
var profit = ShopifyProfitabilityCalculator.Calculate(new ShopifyProfitabilityInput(price, true, true, costs, 250m, 45m));
Console.WriteLine($"{mug.Title} {variant.Title} : CA HT {profit.ReferenceRevenue:0.00} · coûts {profit.VariableCosts:0.00} · marge {profit.ContributionMargin:0.00} "
    + $"· taux {profit.MarkupRate:0.0} % · point mort {profit.BreakEvenUnits} unités · prix pour 45 % {profit.TargetPrice:0.00} {profit.CurrencyCode}");
// Write is used instead of WriteLine because Build returns the whole CSV text. The single row
// reuses the same costs, price and result as the line above.
Console.Write(ShopifyProfitabilityCsvExportService.Build([new(mug.Title, variant.Title, variant.Sku ?? "", price, true, true, costs, profit, 250m, true,
    ShopifyProfitabilityCalculator.KnownVariableCosts(costs, price))]));

// 5. Chiffres commerciaux : indicateurs, ventes par produit, achats groupés, détail, export CSV.
Console.WriteLine("== Chiffres commerciaux");
// Capturing the time once gives all generated sales and the snapshot one common reference time.
var now = DateTimeOffset.UtcNow;
// The order id is 2000 + daysAgo, so each sale needs a distinct daysAgo. Totals use each product's
// first-variant price. Sale(3, (mug, 1), (products[1], 1)) gives ".../2003", 2 units, and the sum
// of the two prices, dated 3 days and 2 hours ago.
ShopifyCommercialOrder Sale(int daysAgo, params (ShopifyProduct Product, int Units)[] lines) => new("gid://shopify/Order/" + (2000 + daysAgo), now.AddDays(-daysAgo).AddHours(-2),
    lines.Sum(l => l.Units * decimal.Parse(l.Product.Variants[0].Price, CultureInfo.InvariantCulture)), "EUR", lines.Sum(l => l.Units), false, false,
    lines.Select(l => new ShopifyCommercialLineItem(l.Product.Id, l.Product.Title, l.Units, decimal.Parse(l.Product.Variants[0].Price, CultureInfo.InvariantCulture), "EUR")).ToList());
// The snapshot starts 59 days before today's date. products[2] requires at least three products.
// The sales are 1, 3, 12 and 40 days old.
var snapshot = new ShopifyCommercialSnapshot(session.ShopDomain, "EUR", "Europe/Paris", DateOnly.FromDateTime(now.AddDays(-59).Date), now, false,
    [Sale(1, (mug, 2)), Sale(3, (mug, 1), (products[1], 1)), Sale(12, (products[2], 4)), Sale(40, (mug, 1), (products[1], 2))], HasProductLineItems: true);
// Within this 30-day window lie the sales 1, 3 and 12 days old; the 40-day-old sale falls outside.
var metrics = ShopifyCommercialMetricsService.Calculate(snapshot, 30);
Console.WriteLine($"30 jours : {metrics.Total:0.00} EUR, {metrics.OrderCount} commandes, {metrics.Units} articles, panier moyen {metrics.AverageOrderValue:0.00}");
// Passing the catalogue lets products that sold nothing appear in WithoutSales.
var sales = ShopifyCommercialAnalyticsService.CalculateProductSales(snapshot, 30, products);
Console.WriteLine("Meilleures ventes : " + string.Join(", ", sales.BestSellers.Select(r => $"{r.Title} ({r.Units})")) + " · sans vente : " + string.Join(", ", sales.WithoutSales.Select(r => r.Title)));
// The 90-day window covers all four sales. Only the sales 3 and 40 days old hold two products,
// both pairing the first two products.
foreach (var bundle in ShopifyCommercialAnalyticsService.CalculateProductBundles(snapshot, 90, products).Bundles)
    Console.WriteLine($"Achetés ensemble : {bundle.ProductATitle} + {bundle.ProductBTitle} ({bundle.OrdersTogether} commandes)");
Console.WriteLine("Par mois : " + string.Join(", ", ShopifyCommercialAnalyticsService.CalculateAdvanced(snapshot, 90).Monthly.Select(m => $"{m.Month:yyyy-MM} {m.Total:0.00}")));
// The fr-FR culture sets the number and date formatting of the CSV.
Console.Write(ShopifyCommercialCsvExportService.Build(snapshot, 30, CultureInfo.GetCultureInfo("fr-FR"), products));

// 6. Matières premières : nomenclature, unités réalisables, stock, historique et export CSV.
Console.WriteLine("== Matières premières");
// Each service call returns a snapshot that is assigned back to materials, and the next call
// builds on it. The keys "clay" and "glaze" are the ids used by the bill-of-material and stock
// calls.
var materials = ShopifyMaterialsService.AddMaterial(ShopifyMaterialsSnapshot.Empty(session.ShopDomain), new("clay", "Argile grès", "kg", 20m, 1.60m, 5m, "EUR", "Céramique Sud"));
materials = ShopifyMaterialsService.AddMaterial(materials, new("glaze", "Émail bleu", "l", 2m, 28m, 0.5m, "EUR"));
// The bill of materials is per unit of the variant: 0.45 of clay here and 0.08 of glaze below.
materials = ShopifyMaterialsService.SetBillOfMaterial(materials, variant.Id, "clay", 0.45m);
materials = ShopifyMaterialsService.SetBillOfMaterial(materials, variant.Id, "glaze", 0.08m);
// Buildable units are read after both bill-of-material entries exist, so both materials count.
Console.WriteLine($"{mug.Title} {variant.Title} réalisables : {ShopifyMaterialsService.BuildableUnits(materials, variant.Id)}");
// The stock of glaze is raised by 1, with a reference and a note recorded for the change.
materials = ShopifyMaterialsService.ChangeStock(materials, "glaze", 1m, "reception-2026-05", "Livraison fournisseur");
// Production of 12 units of the variant is recorded against its bill of materials.
materials = ShopifyMaterialsService.ConsumeForProduction(materials, variant.Id, 12m, "fournee-2026-05");
foreach (var material in materials.Materials)
    Console.WriteLine($"{material.Name} : {material.StockDisplay}{(material.IsLow ? " (stock bas)" : "")}");
// The clay history covers the last 30 days as seen in UTC.
var history = ShopifyMaterialHistoryService.Calculate(materials, "clay", 30, DateTimeOffset.UtcNow, TimeZoneInfo.Utc);
Console.WriteLine($"Argile sur 30 jours : entrées {history.Inflows} · sorties {history.Outflows} · stock {history.CurrentStock}");
// The dictionary maps the variant id to a readable label for the CSV.
Console.Write(ShopifyMaterialsCsvExportService.Build(materials, new Dictionary<string, string> { [variant.Id] = mug.Title + " " + variant.Title }));

// 7. Maillage interne des fiches produit.
Console.WriteLine("== Maillage interne");
// Each product becomes link content of kind "product", built from its handle, HTML description and
// tags. It counts as active only when Status is exactly "ACTIVE". The base Uri is built from the
// shop domain.
var links = ShopifyInternalLinkAnalyzer.Analyze(products.Select(p => new InternalLinkContent(p.Id, p.Title, "product", p.Handle, p.DescriptionHtml, p.Tags, p.Status == "ACTIVE")),
    new Uri("https://" + session.ShopDomain));
// Each analysed node prints its incoming and outgoing link counts.
foreach (var node in links.Nodes)
    Console.WriteLine($"{node.Content.Title} : {node.IncomingCount} liens entrants, {node.OutgoingCount} sortants");
// These are link paths found in descriptions that match no product page.
foreach (var path in links.UnresolvedPaths)
    Console.WriteLine($"Lien sans fiche : {path.SourceTitle} → {path.Path}");
// Each suggestion lists the terms its two pages share and the HTML preview of the link.
foreach (var suggestion in links.Suggestions)
    Console.WriteLine($"Suggestion : {suggestion.SourceTitle} → {suggestion.TargetTitle} ({string.Join(", ", suggestion.SharedTerms)}) {suggestion.HtmlPreview}");
