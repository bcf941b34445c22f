/*
 * Reads store data from Shopify's GraphQL Admin API through QueryAsync and turns the JSON replies
 * into application records. Each public method first checks a permission flag on the session and
 * throws a ShopifyGatewayException with status 403 when it is missing, then sends a query and
 * walks the result with JsonElement. The variant-media and discount reads return one page plus
 * hasNextPage and endCursor, which the caller passes back as the next cursor. The commercial
 * snapshot instead loops over every order page itself, stopping at a page cap or a repeated
 * cursor. The traffic view and the commercial snapshot both check that the shop domain matches the
 * session and use the shop's IANA time zone to work out local dates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using MiroRix.Application.Shopify;

namespace MiroRix.Infrastructure.Shopify;

public sealed partial class ShopifyGatewayClient(HttpClient http, HttpClient? uploadHttp = null) : IShopifyCommercialGateway, IShopifyGateway, IShopifyProductMediaOrderingGateway, IShopifyFilesGateway, IShopifyProductVariantsGateway, IShopifyVariantMediaGateway, IShopifyProductDetailGateway, IShopifyCustomersGateway, IShopifyProductImageCopyGateway, IShopifyProductVideoGateway
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive name matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The leading and trailing spaces let this selection be concatenated into a query body as it
    /// is; it aliases the title_tag and description_tag metafields of the global namespace as
    /// seoTitle and seoDescription.
    /// </summary>
    private const string ContentSeoFields = " seoTitle: metafield(namespace: \"global\", key: \"title_tag\") { value } seoDescription: metafield(namespace: \"global\", key: \"description_tag\") { value } ";
    /// <summary>
    /// Static clients are created once and shared by every instance. They are kept apart from the
    /// injected http client so that uploads get their own timeout: five minutes for store files
    /// here and one hour for videos below.
    /// </summary>
    private static readonly HttpClient StoreFileUploadHttp = FreshUploadHttp(TimeSpan.FromMinutes(5));
    private static readonly HttpClient VideoUploadHttp = FreshUploadHttp(TimeSpan.FromHours(1));
    /// <summary>A client of its own for the uploads to Shopify's storage, with the given timeout.</summary>
    private static HttpClient FreshUploadHttp(TimeSpan timeout) => new() { Timeout = timeout };

    /// <summary>
    /// Returns one page of at most 100 variants, sorted by ID, each with up to five media. Pass a
    /// null cursor for the first page and the returned endCursor for the following pages.
    /// </summary>
    public async Task<ShopifyVariantMediaPage> VariantMediaAsync(ShopifySession session, string? cursor, CancellationToken ct)
    {
        if (!session.CanRead) throw new ShopifyGatewayException("La boutique n’autorise pas la lecture des produits.", 403);
        // A null cursor passes this check, because a lifted comparison with null is false; cursors
        // longer than 512 characters are rejected before any request is sent.
        if (cursor?.Length > 512) throw new ArgumentException("Curseur Shopify trop long.", nameof(cursor));
        var variables = new { first = 100, after = cursor };
        // Each media type has its own fragment, so an image gives image data, a video or 3D model
        // gives its sources, and an external video gives its embed URL. The media pageInfo is used
        // below to tell whether the variant has more than five media.
        var root = await QueryAsync(session, "query ShopifyVariantMedia($first: Int!, $after: String) {\r\n  productVariants(first: $first, after: $after, sortKey: ID) {\r\n    pageInfo { hasNextPage endCursor }\r\n    edges { node { id title product { id title }\r\n      media(first: 5) { pageInfo { hasNextPage } edges { node {\r\n        id mediaContentType alt status preview { image { url } }\r\n        ... on MediaImage { image { url altText width height } }\r\n        ... on Video { sources { url } }\r\n        ... on ExternalVideo { embedUrl }\r\n        ... on Model3d { sources { url } }\r\n      } } }\r\n    } }\r\n  }\r\n}", variables, ct);
        var data = root.GetProperty("productVariants");
        var associations = data.GetProperty("edges").EnumerateArray().Select(edge =>
        {
            var node = edge.GetProperty("node");
            var product = node.GetProperty("product");
            // When ParseMedia yields null, the variant gets an empty media list instead.
            var media = ParseMedia(node) ?? [];
            // A missing id or title becomes an empty string rather than failing the page. The last
            // argument is true only when the node has a media property and More reports it for
            // that property.
            return new ShopifyVariantMediaAssociation(Text(product, "id") ?? "", Text(product, "title") ?? "", new ShopifyVariant(Text(node, "id") ?? "", Text(node, "title") ?? "", "", null, null, media, node.TryGetProperty("media", out var variantMedia) && More(variantMedia)));
        }).ToList();
        var page = data.GetProperty("pageInfo");
        // endCursor may be null, for example on an empty page.
        return new ShopifyVariantMediaPage(associations, page.GetProperty("hasNextPage").GetBoolean(), Text(page, "endCursor"));
    }

    /// <summary>
    /// Returns up to 100 discounts per page, newest start date first because of STARTS_AT with
    /// reverse. The same cursor rules as the variant read apply.
    /// </summary>
    public async Task<ShopifyDiscountsPage> DiscountsAsync(ShopifySession session, string? cursor, CancellationToken ct)
    {
        if (!session.CanReadDiscounts) throw new ShopifyGatewayException("La lecture des promotions nécessite read_discounts.", 403);
        if (cursor?.Length > 512) throw new ArgumentException("Curseur de promotions trop long.", nameof(cursor));
        // App discounts do not select summary, so their summary comes back null. Code discounts
        // select only their first code.
        const string query = """
            query ShopifyDiscounts($after: String) {
              discountNodes(first: 100, after: $after, sortKey: STARTS_AT, reverse: true) {
                pageInfo { hasNextPage endCursor }
                nodes { id discount { __typename
                  ... on DiscountAutomaticApp { title status startsAt endsAt asyncUsageCount }
                  ... on DiscountAutomaticBasic { title status startsAt endsAt summary asyncUsageCount }
                  ... on DiscountAutomaticBxgy { title status startsAt endsAt summary asyncUsageCount }
                  ... on DiscountAutomaticFreeShipping { title status startsAt endsAt summary asyncUsageCount }
                  ... on DiscountCodeApp { title status startsAt endsAt asyncUsageCount codes(first: 1) { nodes { code } } }
                  ... on DiscountCodeBasic { title status startsAt endsAt summary asyncUsageCount codes(first: 1) { nodes { code } } }
                  ... on DiscountCodeBxgy { title status startsAt endsAt summary asyncUsageCount codes(first: 1) { nodes { code } } }
                  ... on DiscountCodeFreeShipping { title status startsAt endsAt summary asyncUsageCount codes(first: 1) { nodes { code } } }
                } }
              }
            }
            """;
        var root = await QueryAsync(session, query, new { after = cursor }, ct);
        var data = root.GetProperty("discountNodes");
        var discounts = new List<ShopifyDiscount>();
        foreach (var node in data.GetProperty("nodes").EnumerateArray())
        {
            var discount = node.GetProperty("discount");
            // A missing __typename is labelled UnknownDiscount rather than rejected.
            var type = Text(discount, "__typename") ?? "UnknownDiscount";
            // A discount whose type matches none of the eight fragments returns only __typename,
            // so it has no title and this throw fails the whole page.
            var title = Text(discount, "title") ?? throw new InvalidDataException("Réponse de promotion Shopify incomplète.");
            var status = Text(discount, "status") ?? throw new InvalidDataException("Réponse de promotion Shopify incomplète.");
            DateTimeOffset startsAt;
            // startsAt is required and read with the invariant culture; AssumeUniversal treats a
            // timestamp without an offset as UTC. A missing or unparseable value throws.
            if (!discount.TryGetProperty("startsAt", out var startsElement) || !DateTimeOffset.TryParse(startsElement.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out startsAt))
                throw new InvalidDataException("Réponse de promotion Shopify incomplète.");
            DateTimeOffset? endsAt = null;
            // endsAt is optional: a JSON null, a non-string value or unparseable text all leave it
            // null, which is read as no end date.
            if (discount.TryGetProperty("endsAt", out var endsElement) && endsElement.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(endsElement.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedEnd))
                endsAt = parsedEnd;
            // The usage count stays null when it is absent or does not fit in an Int32.
            int? usageCount = discount.TryGetProperty("asyncUsageCount", out var usage) && usage.TryGetInt32(out var parsedUsage) ? parsedUsage : null;
            // Only code discounts with at least one code node get a code; automatic discounts
            // yield null.
            var code = discount.TryGetProperty("codes", out var codes) && codes.TryGetProperty("nodes", out var codeNodes) && codeNodes.GetArrayLength() > 0 ? Text(codeNodes[0], "code") : null;
            discounts.Add(new ShopifyDiscount(Text(node, "id") ?? throw new InvalidDataException("Identifiant de promotion absent."), title, status, type, startsAt, endsAt, Text(discount, "summary"), usageCount, code));
        }
        var page = data.GetProperty("pageInfo");
        return new ShopifyDiscountsPage(discounts, page.GetProperty("hasNextPage").GetBoolean(), Text(page, "endCursor"));
    }

    /// <summary>
    /// Uses two round trips. The first gets the shop's creation time, zone and domain; the second
    /// is one batched request that runs nine aliased ShopifyQL session reports.
    /// </summary>
    public async Task<ShopifyLiveViewSnapshot> LiveViewAsync(ShopifySession session, CancellationToken ct)
    {
        if (!session.CanReadReports) throw new ShopifyGatewayException("La consultation des visites nécessite read_reports.", 403);
        var shop = await QueryAsync(session, "query LiveViewShop { shop { createdAt ianaTimezone myshopifyDomain } }", new { }, ct);
        var shopValue = shop.GetProperty("shop");
        // Guards against a token that answers for a different shop than the one the session names.
        if (Text(shopValue, "myshopifyDomain") != ShopifyAddress.Shop(session.ShopDomain)) throw new InvalidDataException("La boutique ne correspond pas à la session.");
        var timeZoneId = Text(shopValue, "ianaTimezone") ?? throw new InvalidDataException("Fuseau horaire Shopify indisponible.");
        // Throws if the host does not know the IANA zone id that Shopify returns.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        var openedAt = shopValue.GetProperty("createdAt").GetDateTimeOffset();
        // Both dates are taken in the shop's zone, not UTC. At 23:30 UTC, a shop two hours ahead
        // of UTC is already on the next day.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone).DateTime);
        var openedOn = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(openedAt, timeZone).DateTime);
        var minimumCoverage = new DateOnly(2022, 10, 1);
        // The lifetime report starts on whichever is later, the shop's opening day or this fixed
        // minimum date.
        var coverageFrom = openedOn < minimumCoverage ? minimumCoverage : openedOn;
        // Each key becomes a GraphQL variable name once Report is appended, so it must match the
        // $...Report variables declared in the query below.
        var periods = new Dictionary<string, string>
        {
            ["today"] = "DURING today",
            ["week"] = "DURING this_week",
            ["month"] = "DURING this_month",
            ["year"] = "DURING this_year",
            ["lifetime"] = $"SINCE {coverageFrom:yyyy-MM-dd} UNTIL today"
        };
        const string reportsQuery = """
            query LiveViewTraffic($todayReport: String!, $weekReport: String!, $monthReport: String!, $yearReport: String!, $lifetimeReport: String!, $countriesReport: String!, $weekCountriesReport: String!, $monthCountriesReport: String!, $yearCountriesReport: String!) {
              today: shopifyqlQuery(query: $todayReport) { tableData { rows } parseErrors }
              week: shopifyqlQuery(query: $weekReport) { tableData { rows } parseErrors }
              month: shopifyqlQuery(query: $monthReport) { tableData { rows } parseErrors }
              year: shopifyqlQuery(query: $yearReport) { tableData { rows } parseErrors }
              lifetime: shopifyqlQuery(query: $lifetimeReport) { tableData { rows } parseErrors }
              countries: shopifyqlQuery(query: $countriesReport) { tableData { rows } parseErrors }
              weekCountries: shopifyqlQuery(query: $weekCountriesReport) { tableData { rows } parseErrors }
              monthCountries: shopifyqlQuery(query: $monthCountriesReport) { tableData { rows } parseErrors }
              yearCountries: shopifyqlQuery(query: $yearCountriesReport) { tableData { rows } parseErrors }
            }
            """;
        // Each period variable is the shared human-sessions query plus its period clause; for
        // example, weekReport ends with "DURING this_week" and lifetimeReport with a SINCE ...
        // UNTIL today range.
        var variables = periods.ToDictionary(pair => pair.Key + "Report", pair => "FROM sessions SHOW sessions, online_store_visitors WHERE human_or_bot_session = 'human' " + pair.Value);
        // The today breakdown groups by country code, country and city, sorted by sessions and
        // capped at 1000 rows.
        variables["countriesReport"] = "FROM sessions SHOW sessions, online_store_visitors WHERE human_or_bot_session = 'human' GROUP BY session_country_code, session_country, session_city DURING today ORDER BY sessions DESC LIMIT 1000";
        // Week, month and year reuse their period clause for the breakdown; lifetime has none, so
        // the snapshot gets no lifetime countries.
        foreach (var key in new[] { "week", "month", "year" })
        {
            variables[key + "CountriesReport"] = "FROM sessions SHOW sessions, online_store_visitors WHERE human_or_bot_session = 'human' GROUP BY session_country_code, session_country, session_city " + periods[key] + " ORDER BY sessions DESC LIMIT 1000";
        }
        var data = await QueryAsync(session, reportsQuery, variables, ct, isLiveViewReport: true);
        // Totals are strict and throw on a bad report, while the country breakdowns below return
        // null instead. A failed breakdown therefore leaves the snapshot without countries but
        // does not fail it.
        var todayCounts = ReadTrafficCounts(data.GetProperty("today"));
        var weekCounts = ReadTrafficCounts(data.GetProperty("week"));
        var monthCounts = ReadTrafficCounts(data.GetProperty("month"));
        var yearCounts = ReadTrafficCounts(data.GetProperty("year"));
        var lifetimeCounts = ReadTrafficCounts(data.GetProperty("lifetime"));
        // UtcNow is read again here, so the snapshot time comes after both queries and can differ
        // from the moment used to compute today.
        return new ShopifyLiveViewSnapshot(openedOn, coverageFrom, today, todayCounts, weekCounts, monthCounts, yearCounts, lifetimeCounts, timeZoneId, DateTimeOffset.UtcNow)
        {
            TodayCountries = ReadTrafficCountries(data, "countries"),
            WeekCountries = ReadTrafficCountries(data, "weekCountries"),
            MonthCountries = ReadTrafficCountries(data, "monthCountries"),
            YearCountries = ReadTrafficCountries(data, "yearCountries")
        };
    }

    /// <summary>
    /// Returns null, not an exception, whenever the alias is missing, parseErrors is not an empty
    /// array, tableData or rows has the wrong JSON kind, or any row has an unreadable or negative
    /// count. No rows gives an empty array.
    /// </summary>
    private static IReadOnlyList<ShopifyTrafficCountry>? ReadTrafficCountries(JsonElement data, string alias)
    {
        if (!data.TryGetProperty(alias, out var result)
            || result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("parseErrors", out var parseErrors)
            || parseErrors.ValueKind != JsonValueKind.Array
            || parseErrors.GetArrayLength() != 0
            || !result.TryGetProperty("tableData", out var table)
            || table.ValueKind != JsonValueKind.Object
            || !table.TryGetProperty("rows", out var rows)
            || rows.ValueKind != JsonValueKind.Array) return null;
        var parsedCountries = new List<ShopifyTrafficCountry>();
        foreach (var row in rows.EnumerateArray())
        {
            // A single bad row discards the whole breakdown instead of skipping that row.
            if (!TryReadCount(row, "sessions", out var sessions) || !TryReadCount(row, "online_store_visitors", out var visitors)) return null;
            // A missing country code becomes an empty string; codes are trimmed and upper-cased so
            // that " fr" and "FR" read the same.
            string countryCode = (Text(row, "session_country_code") ?? "").Trim().ToUpperInvariant();
            string country = (Text(row, "session_country") ?? "").Trim();
            // A blank or whitespace-only city is stored as null.
            string? city = Text(row, "session_city")?.Trim();
            parsedCountries.Add(new ShopifyTrafficCountry(countryCode, country, sessions, visitors, string.IsNullOrWhiteSpace(city) ? null : city));
        }
        // OrderByDescending is a stable sort, so rows with equal session counts keep Shopify's
        // order.
        return parsedCountries.OrderByDescending(c => c.Sessions).ToArray();
    }

    /// <summary>
    /// Reads the first row of an ungrouped report. No rows means no sessions in the period and
    /// gives zero counts, not an error.
    /// </summary>
    private static ShopifyLiveViewCounts ReadTrafficCounts(JsonElement result)
    {
        if (result.GetProperty("parseErrors").GetArrayLength() > 0)
            throw new ShopifyGatewayException("Shopify n’a pas accepté le rapport de visites. Vérifiez l’accès aux rapports Shopify.");
        // A null tableData, as with a rejected report, is turned into a readable error here
        // instead of failing later on rows.
        if (result.GetProperty("tableData").ValueKind != JsonValueKind.Object)
            throw new ShopifyGatewayException("Shopify n’a pas renvoyé de données de visites.");
        var rows = result.GetProperty("tableData").GetProperty("rows");
        if (rows.GetArrayLength() == 0) return new ShopifyLiveViewCounts(0, 0);
        var row = rows[0];
        if (!TryReadCount(row, "sessions", out var sessions) || !TryReadCount(row, "online_store_visitors", out var visitors))
            throw new InvalidDataException("Les valeurs du rapport de visites Shopify sont illisibles.");
        return new ShopifyLiveViewCounts(sessions, visitors);
    }

    /// <summary>
    /// Accepts a count sent either as a JSON number or as a numeric string: 42 and "42" both give
    /// 42, while "4.5" and -1 give false. On false, count may still hold a parsed negative value,
    /// which callers ignore.
    /// </summary>
    private static bool TryReadCount(JsonElement row, string name, out int count)
    {
        count = 0;
        return row.ValueKind == JsonValueKind.Object
            && row.TryGetProperty(name, out var value)
            && int.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && count >= 0;
    }

    /// <summary>
    /// Gathers every order created in a recent window, local to the shop's zone. The optional line
    /// items give per-product amounts but make pages smaller.
    /// </summary>
    public async Task<ShopifyCommercialSnapshot> CommercialSnapshotAsync(
        ShopifySession session,
        CancellationToken ct,
        bool includeProductLineItems = false)
    {
        if (!session.CanReadOrders) throw new ShopifyGatewayException("La lecture des commandes nécessite read_orders.", 403);
        // Fetches shop data and the granted scopes in one request; read_all_orders decides how far
        // back the window reaches.
        const string shopQuery = "query DashboardShop { shop { myshopifyDomain currencyCode ianaTimezone } currentAppInstallation { accessScopes { handle } } }";
        var shopRoot = await QueryAsync(session, shopQuery, new { }, ct); var shop = shopRoot.GetProperty("shop");
        if (Text(shop, "myshopifyDomain") != ShopifyAddress.Shop(session.ShopDomain))
            throw new InvalidDataException("La boutique ne correspond pas à la session.");
        // The null-forgiving reads assume Shopify always returns these fields; a null would only
        // surface later.
        var zoneId = shop.GetProperty("ianaTimezone").GetString()!;
        var currency = shop.GetProperty("currencyCode").GetString()!;
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        var handles = shopRoot.GetProperty("currentAppInstallation").GetProperty("accessScopes").EnumerateArray();
        bool allOrders = handles.Any(s => Text(s, "handle") == "read_all_orders");
        var retrieved = DateTimeOffset.UtcNow;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(retrieved, zone).Date);
        // The window counts today. With read_all_orders it reaches back 179 more days, 180 in all;
        // without it, 59 more days, 60 in all.
        var from = today.AddDays(allOrders ? -179 : -59);
        var start = ShopifyCommercialMetricsService.StartOfDay(from, zone);
        // The search keeps orders created from the local start of the first day up to the
        // retrieval time.
        var search = $"created_at:>='{start:yyyy-MM-ddTHH:mm:ssZ}' created_at:<='{retrieved.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}'";
        // With line items each order carries up to 50 lines, so the page size drops from 100
        // orders to 10.
        var ordersPerPage = includeProductLineItems ? 10 : 100;
        var lineItemSelection = includeProductLineItems
            ? "lineItems(first: 50) { nodes { title currentQuantity product { id } discountedUnitPriceSet { shopMoney { amount currencyCode } } } pageInfo { hasNextPage } }"
            : "";
        // The $$ raw string keeps single braces as GraphQL syntax and takes {{...}} as C#
        // interpolation.
        var query = $$"""
            query DashboardSales($after: String, $search: String!) {
              orders(first: {{ordersPerPage}}, after: $after, sortKey: CREATED_AT, query: $search) {
                pageInfo { hasNextPage endCursor }
                nodes { id createdAt cancelledAt test currentSubtotalLineItemsQuantity
                  currentTotalPriceSet { shopMoney { amount currencyCode } }
                  {{lineItemSelection}}
                }
              }
            }
            """;
        // Keyed by order id, so an order seen on two pages is kept once, and the last copy wins.
        var orders = new Dictionary<string, ShopifyCommercialOrder>(StringComparer.Ordinal);
        // Holds every cursor already followed; a repeat would mean the same pages are being
        // fetched again.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        for (int page = 0; ; page++)
        {
            // The cap of 1000 pages allows up to 100,000 orders, or 10,000 when line items are
            // included, before giving up with an error.
            if (page >= 1000)
                throw new ShopifyGatewayException("Historique commercial incomplet : limite de pagination atteinte.");
            var root = await QueryAsync(session, query, new { after = cursor, search }, ct);
            var connection = root.GetProperty("orders");
            var pageOrders = connection.GetProperty("nodes").EnumerateArray().ToArray();
            foreach (var node in pageOrders)
            {
                var money = node.GetProperty("currentTotalPriceSet").GetProperty("shopMoney");
                // Amounts are parsed with the invariant culture; NumberStyles.Number also allows a
                // sign and thousands separators.
                if (!decimal.TryParse(Text(money, "amount"), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var amount))
                    throw new InvalidDataException("Montant commercial Shopify illisible.");
                IReadOnlyList<ShopifyCommercialLineItem>? lineItems = null;
                bool lineItemsTruncated = false;
                if (includeProductLineItems)
                {
                    var lines = node.GetProperty("lineItems");
                    lineItems = lines.GetProperty("nodes").EnumerateArray().Select(item =>
                    {
                        var lineMoney = item.GetProperty("discountedUnitPriceSet").GetProperty("shopMoney");
                        // A line with an unreadable or negative discounted unit price fails the
                        // whole snapshot.
                        if (!decimal.TryParse(Text(lineMoney, "amount"),
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var unitAmount) || unitAmount < 0)
                            throw new InvalidDataException("Montant de ligne Shopify illisible.");
                        var product = item.GetProperty("product");
                        return new ShopifyCommercialLineItem(
                            product.ValueKind == JsonValueKind.Object ? Text(product, "id") : null,
                            Text(item, "title") ?? "Article Shopify",
                            item.GetProperty("currentQuantity").GetInt32(),
                            unitAmount,
                            Text(lineMoney, "currencyCode") ?? "");
                    }).ToArray();
                    // True when the order has more than the 50 lines fetched, so its line totals
                    // are incomplete.
                    lineItemsTruncated = lines.GetProperty("pageInfo").GetProperty("hasNextPage").GetBoolean();
                    if (lineItems.Any(item => item.CurrentQuantity < 0))
                        throw new InvalidDataException("Quantité de ligne Shopify incohérente.");
                    // Every line must be in the shop currency, just as the order total is checked
                    // below.
                    if (lineItems.Any(item => item.CurrencyCode != currency))
                        throw new InvalidDataException("Devise de ligne Shopify incohérente.");
                }
                var order = new ShopifyCommercialOrder(
                    node.GetProperty("id").GetString()!,
                    node.GetProperty("createdAt").GetDateTimeOffset(),
                    amount,
                    money.GetProperty("currencyCode").GetString()!,
                    node.GetProperty("currentSubtotalLineItemsQuantity").GetInt32(),
                    node.GetProperty("test").GetBoolean(),
                    !string.IsNullOrWhiteSpace(Text(node, "cancelledAt")),
                    lineItems,
                    lineItemsTruncated);
                if (order.CurrencyCode != currency || order.CurrentUnits < 0)
                    throw new InvalidDataException("Statistiques Shopify incohérentes.");
                orders[order.Id] = order;
            }
            var pageInfo = connection.GetProperty("pageInfo");
            if (!pageInfo.GetProperty("hasNextPage").GetBoolean()) break;
            cursor = Text(pageInfo, "endCursor");
            // A next page that is announced but comes with no orders, no cursor or an already-seen
            // cursor would loop or lose data, so it stops the read instead.
            if (pageOrders.Length == 0 || string.IsNullOrWhiteSpace(cursor) || !cursors.Add(cursor))
                throw new ShopifyGatewayException("Historique commercial incomplet : pagination interrompue.");
            // Waits 250 ms between pages; the token also cancels this wait.
            await Task.Delay(250, ct);
        }
        // Orders are returned oldest first. ProductLineItemsRetrievedAt is set to the retrieval
        // time only when line items were requested.
        return new ShopifyCommercialSnapshot(
            ShopifyAddress.Shop(session.ShopDomain),
            currency,
            zoneId,
            from,
            retrieved,
            allOrders,
            orders.Values.OrderBy(o => o.CreatedAt).ToArray(),
            HasProductLineItems: includeProductLineItems,
            ProductLineItemsRetrievedAt: includeProductLineItems ? retrieved : null);
    }
}
