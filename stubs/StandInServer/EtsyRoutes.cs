// Stands in for the Etsy gateway (the cloud service at the origin saved as etsy_gateway_url, which
// EtsyGatewayClient calls under api/etsy/ as the protocol at the top of that client says), for Etsy's own pages
// (the consent page www.etsy.com/oauth/connect and a listing's page www.etsy.com/listing/{id}) and for the
// device pairing server (backend.example, api/connections/...), none of which can be reached here. The two
// fixed hosts reach it when the machine's hosts file points them at 127.0.0.1 (the stand-in on port 443).
// It holds one shop, read at start from the JSON file named by --EtsyData (as in etsy-data.json beside this file):
//   {"clientId", "scopes": [...], "shop": {remoteId, name, currency}, "sections": [{remoteId, title}],
//    "listings": [gateway listing fields, with Etsy's own "images" and "videos" lists], "receipts": [gateway receipts],
//    "market": [other shops' active listings: {listingId, shopId, title, price, currency, tags}]}
// Image addresses starting with "/" are files of the folder etsy-media beside the data file, served at /etsy-media/.
// It stores what is posted (listing changes, photo and video uploads, shipments) and answers from what it holds.
// The consent page gives a code for the state and PKCE challenge it is sent; the token exchange takes that code
// once, with the verifier of the challenge, and returns tokens for the scopes granted; a call without a live
// token gets 401, one outside its scopes 403.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace StandInServer;

/// <summary>
/// Registers routes on the WebApplication only when --EtsyData names a data file. All the routes
/// share the JSON loaded from that file, plus in-memory tables of tokens, refresh tokens, consent
/// codes, pairing codes and uploads, all guarded by one lock. Each protected handler first asks
/// Refused about the Bearer token and its scope, then reads or changes the loaded nodes in place.
/// Answer, Images and Videos reshape stored listings into the gateway's form, turning addresses
/// that start with "/" into absolute ones for the caller's origin. The data file is never written
/// back, so a restart returns to its contents and voids every token issued.
/// </summary>
public static class EtsyRoutes
{
    private sealed record Grant(string Scopes, DateTimeOffset ExpiresAt);
    private sealed record PendingCode(string Challenge, string Scopes, DateTimeOffset ExpiresAt);
    private sealed record PairingCode(string Platform, string Scopes, DateTimeOffset ExpiresAt);

    public static void MapEtsyRoutes(this WebApplication app)
    {
        if (app.Configuration["EtsyData"] is not { } path)
            return;
        var data = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var media = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "etsy-media");
        var clientId = (string)data["clientId"]!;
        var allowedScopes = data["scopes"]!.AsArray().Select(s => (string)s!).ToList();
        var shop = data["shop"]!.AsObject();
        var shopId = (long)shop["remoteId"]!;
        var listings = data["listings"]!.AsArray();
        var receipts = data["receipts"]!.AsArray();
        var market = data["market"]?.AsArray() ?? [];
        var tokens = new Dictionary<string, Grant>();
        var refreshTokens = new Dictionary<string, string>();
        var codes = new Dictionary<string, PendingCode>();
        var pairings = new Dictionary<string, PairingCode>();
        var uploads = new Dictionary<string, (byte[] Bytes, string Type)>();
        var types = new FileExtensionContentTypeProvider();
        var nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var gate = new Lock();

        static string Origin(HttpRequest http) => $"{http.Scheme}://{http.Host}";
        static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        static string Html(string title, string body) => $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body>{body}</body></html>";
        static IResult Page(string title, string body, int status = 200) => Results.Content(Html(title, body), "text/html; charset=utf-8", Encoding.UTF8, status);
        static IResult Refusal(string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: 400);
        JsonNode? Absolute(HttpRequest http, JsonNode? url) => (string?)url is ['/', ..] relative ? Origin(http) + relative : url?.DeepClone();
        JsonObject? Listing(long id) => listings.FirstOrDefault(l => (long)l!["remoteId"]! == id)?.AsObject();
        JsonArray Media(JsonObject listing, string name) => listing[name] as JsonArray ?? (JsonArray)(listing[name] = new JsonArray());

        JsonObject Issue(string scopes)
        {
            var (access, refresh) = ("sdc1_" + NewSecret(), NewSecret());
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
            tokens[access] = new Grant(scopes, expiresAt);
            refreshTokens[refresh] = scopes;
            return new JsonObject { ["accessToken"] = access, ["refreshToken"] = refresh, ["expiresAt"] = expiresAt, ["scopes"] = scopes };
        }

        // Null when the Bearer token is live and holds the scope (any live token when scope is null).
        IResult? Refused(HttpRequest http, string? scope)
        {
            var header = (string?)http.Headers.Authorization ?? "";
            lock (gate)
            {
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(header[7..], out var grant) || grant.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Results.StatusCode(401);
                return scope is null || grant.Scopes.Split(' ').Contains(scope) ? null : Results.StatusCode(403);
            }
        }

        IResult Paged(HttpRequest http, IEnumerable<JsonNode> items)
        {
            var all = items.ToList();
            var offset = int.TryParse(http.Query["offset"], out var o) ? Math.Max(o, 0) : 0;
            var limit = int.TryParse(http.Query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 25;
            return Results.Json(new JsonObject { ["count"] = all.Count, ["results"] = new JsonArray([.. all.Skip(offset).Take(limit)]) });
        }

        List<JsonNode> Images(HttpRequest http, JsonObject listing) => [.. Media(listing, "images").Select(image =>
        {
            var answer = image!.DeepClone().AsObject();
            foreach (var field in new[] { "url_fullxfull", "url_570xN", "url_170x135" }) answer[field] = Absolute(http, image[field]);
            return (JsonNode)answer;
        })];

        List<JsonNode> Videos(HttpRequest http, JsonObject listing) => [.. Media(listing, "videos").Select(video =>
        {
            var answer = video!.DeepClone().AsObject();
            answer["video_url"] = Absolute(http, video["video_url"]);
            answer["thumbnail_url"] = Absolute(http, video["thumbnail_url"]);
            return (JsonNode)answer;
        })];

        // A listing as the gateway gives it: its fields, the shop, and its photos and videos as media.
        JsonObject Answer(HttpRequest http, JsonObject listing)
        {
            var answer = listing.DeepClone().AsObject();
            answer.Remove("images");
            answer.Remove("videos");
            answer["shopId"] = shopId;
            answer["media"] = new JsonObject
            {
                ["photos"] = new JsonArray([.. Images(http, listing).Select(i => (JsonNode)new JsonObject
                {
                    ["width"] = i!["full_width"]?.DeepClone(), ["height"] = i["full_height"]?.DeepClone(), ["altText"] = i["alt_text"]?.DeepClone(),
                    ["url"] = i["url_fullxfull"]?.DeepClone(), ["etsyImageId"] = i["listing_image_id"]?.DeepClone(), ["thumbnailUrl"] = i["url_170x135"]?.DeepClone(),
                })]),
                ["videos"] = new JsonArray([.. Videos(http, listing).Where(v => (string?)v!["video_state"] is null or "active").Select(v => (JsonNode)new JsonObject
                {
                    ["width"] = v!["width"]?.DeepClone(), ["height"] = v["height"]?.DeepClone(), ["url"] = v["video_url"]?.DeepClone(),
                    ["thumbnailUrl"] = v["thumbnail_url"]?.DeepClone(), ["etsyVideoId"] = v["video_id"]?.DeepClone(),
                })]),
            };
            return answer;
        }

        // Etsy's consent page: it checks the request, keeps a code for its state and challenge, and offers to allow or refuse.
        app.MapGet("/oauth/connect", (HttpRequest http) =>
        {
            var q = http.Query;
            var scopes = ((string?)q["scope"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Any absolute https redirect_uri is accepted here, whereas Etsy refuses a
            // redirect_uri that does not match one registered for the app.
            if (q["response_type"] != "code" || q["client_id"] != clientId || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["state"])
                || string.IsNullOrEmpty(q["code_challenge"]) || !Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect) || redirect.Scheme != "https"
                || scopes.Length == 0 || scopes.Any(s => !allowedScopes.Contains(s)))
                return Page("Etsy", "<h1>Invalid authorization request</h1>", 400);
            var code = NewSecret();
            lock (gate) codes[code] = new PendingCode(q["code_challenge"]!, string.Join(' ', scopes), DateTimeOffset.UtcNow.AddMinutes(10));
            var back = redirect.AbsoluteUri + "?state=" + Uri.EscapeDataString(q["state"]!);
            return Page("Etsy", $"<h1>Allow access to {WebUtility.HtmlEncode((string?)shop["name"])}?</h1><p>Requested: {WebUtility.HtmlEncode(string.Join(", ", scopes))}</p>"
                + $"<p><a id=\"allow\" href=\"{WebUtility.HtmlEncode(back + "&code=" + code)}\">Allow Access</a> · <a id=\"deny\" href=\"{WebUtility.HtmlEncode(back + "&error=access_denied")}\">Deny</a></p>");
        });

        // The gateway's callback page: it hands the result to the program (mirorix://) and shows it to paste.
        app.MapGet("/api/etsy/oauth/callback", (string? state, string? code, string? error) =>
        {
            var result = "state=" + Uri.EscapeDataString(state ?? "") + (error is null ? "&code=" + Uri.EscapeDataString(code ?? "") : "&error=" + Uri.EscapeDataString(error));
            var link = WebUtility.HtmlEncode("mirorix://etsy/callback?" + result);
            return Page("SEO Studio", $"<meta http-equiv=\"refresh\" content=\"0;url={link}\"><h1>{(error is null ? "Autorisation reçue" : "Accès refusé sur Etsy")}</h1>"
                + $"<p><a href=\"{link}\">Revenir à SEO Studio</a>. Si la connexion ne se termine pas, copiez ce code de retour dans l’application :</p><pre id=\"code\">{WebUtility.HtmlEncode(result)}</pre>");
        });

        app.MapGet("/api/etsy/config", (HttpRequest http) => Results.Json(new JsonObject
        {
            ["clientId"] = clientId, ["redirectUri"] = Origin(http) + "/api/etsy/oauth/callback",
            ["scopes"] = new JsonArray([.. allowedScopes.Select(s => (JsonNode)s)]), ["version"] = 1,
        }));

        app.MapPost("/api/etsy/token", (JsonObject body) =>
        {
            lock (gate)
            {
                if ((string?)body["refreshToken"] is { } refresh)
                    return refreshTokens.Remove(refresh, out var granted) ? Results.Json(Issue(granted)) : Results.StatusCode(401);
                var verifier = Encoding.ASCII.GetBytes((string?)body["verifier"] ?? "");
                var challenge = Convert.ToBase64String(SHA256.HashData(verifier)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return (string?)body["code"] is { } code && codes.Remove(code, out var pending) && pending.ExpiresAt > DateTimeOffset.UtcNow && pending.Challenge == challenge
                    ? Results.Json(Issue(pending.Scopes))
                    : Refusal("Ce code d’autorisation est invalide, expiré ou déjà utilisé. Relancez la connexion Etsy.");
            }
        });

        app.MapGet("/api/etsy/shop", (HttpRequest http) => Refused(http, "listings_r") ?? Results.Json(shop));
        app.MapGet("/api/etsy/shop/sections", (HttpRequest http) => Refused(http, "listings_r") ?? Results.Json(data["sections"] ?? new JsonArray()));

        app.MapGet("/api/etsy/listings", (HttpRequest http, string state) =>
        {
            if (Refused(http, "listings_r") is { } refusal) return refusal;
            lock (gate) return Paged(http, listings.Where(l => (string?)l!["state"] == state).Select(l => (JsonNode)Answer(http, l!.AsObject())));
        });

        app.MapPatch("/api/etsy/listings/{id:long}", (HttpRequest http, long id, JsonObject change) =>
        {
            if (Refused(http, "listings_w") is { } refusal) return refusal;
            lock (gate)
            {
                if (Listing(id) is not { } listing) return Results.NotFound();
                foreach (var field in new[] { "title", "description", "tags", "price", "quantity" })
                    if (change[field] is { } value) listing[field] = value.DeepClone();
                if (change["sku"] is { } sku) listing["reference"] = sku.DeepClone();
                listing["updatedAt"] = DateTimeOffset.UtcNow;
                return Results.Json(Answer(http, listing));
            }
        });

        app.MapGet("/api/etsy/listings/{id:long}/images", (HttpRequest http, long id) =>
        {
            if (Refused(http, "listings_r") is { } refusal) return refusal;
            lock (gate) return Listing(id) is { } listing ? Paged(http, Images(http, listing)) : Results.NotFound();
        });

        app.MapGet("/api/etsy/listings/{id:long}/videos", (HttpRequest http, long id) =>
        {
            if (Refused(http, "listings_r") is { } refusal) return refusal;
            lock (gate) return Listing(id) is { } listing ? Paged(http, Videos(http, listing)) : Results.NotFound();
        });

        // An upload: the file is kept and served at /etsy-media/, and the listing's list gets it (at its rank, for a photo).
        async Task<IResult> Upload(HttpRequest http, long id, string kind)
        {
            if (Refused(http, "listings_w") is { } refusal) return refusal;
            http.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            var form = await http.ReadFormAsync();
            if (form.Files[kind] is not { Length: > 0 } file) return Refusal("Aucun fichier reçu.");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            lock (gate)
            {
                if (Listing(id) is not { } listing) return Results.NotFound();
                var mediaId = ++nextId;
                var name = mediaId + Path.GetExtension(file.FileName).ToLowerInvariant();
                uploads[name] = (bytes.ToArray(), types.TryGetContentType(name, out var type) ? type : "application/octet-stream");
                var list = Media(listing, kind + "s");
                var url = "/etsy-media/" + name;
                // An uploaded photo points all three sizes at the same stored file and carries no
                // width or height, whereas Etsy serves resized copies at 570xN and 170x135 and
                // reports the full dimensions. A listing here also takes any number of uploaded
                // videos, where Etsy allows one video per listing.
                var item = kind == "video"
                    ? new JsonObject { ["video_id"] = mediaId, ["video_url"] = url, ["thumbnail_url"] = null, ["video_state"] = "active" }
                    : new JsonObject { ["listing_image_id"] = mediaId, ["url_fullxfull"] = url, ["url_570xN"] = url, ["url_170x135"] = url, ["alt_text"] = (string?)form["altText"] };
                var index = kind == "image" && int.TryParse(form["rank"], out var rank) ? Math.Clamp(rank - 1, 0, list.Count) : list.Count;
                if (kind == "image" && form["overwrite"] == "true" && index < list.Count) list.RemoveAt(index);
                list.Insert(index, item);
                listing["updatedAt"] = DateTimeOffset.UtcNow;
                return Results.Json(item.DeepClone());
            }
        }

        app.MapPost("/api/etsy/listings/{id:long}/images", (HttpRequest http, long id) => Upload(http, id, "image"));
        app.MapPost("/api/etsy/listings/{id:long}/videos", (HttpRequest http, long id) => Upload(http, id, "video"));

        IResult Remove(HttpRequest http, long id, string kind, Func<JsonNode, bool> match)
        {
            if (Refused(http, "listings_w") is { } refusal) return refusal;
            lock (gate)
            {
                if (Listing(id) is not { } listing || Media(listing, kind).FirstOrDefault(item => match(item!)) is not { } item) return Results.NotFound();
                Media(listing, kind).Remove(item);
                listing["updatedAt"] = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }
        }

        app.MapDelete("/api/etsy/listings/{id:long}/images/{imageId:long}", (HttpRequest http, long id, long imageId) =>
            Remove(http, id, "images", image => (long?)image["listing_image_id"] == imageId));
        app.MapDelete("/api/etsy/listings/{id:long}/images", (HttpRequest http, long id, string url) =>
            Remove(http, id, "images", image => (string?)Absolute(http, image["url_fullxfull"]) == url));
        app.MapDelete("/api/etsy/listings/{id:long}/videos/{videoId:long}", (HttpRequest http, long id, long videoId) =>
            Remove(http, id, "videos", video => (long?)video["video_id"] == videoId));

        app.MapGet("/etsy-media/{name}", (string name) =>
        {
            lock (gate)
                if (uploads.TryGetValue(name, out var upload)) return Results.File(upload.Bytes, upload.Type);
            var file = Path.Combine(media, name);
            return File.Exists(file) ? Results.File(file, types.TryGetContentType(name, out var type) ? type : "application/octet-stream") : Results.NotFound();
        });

        // Receipts by creation or by modification window (Unix seconds), as the gateway filters them.
        app.MapGet("/api/etsy/receipts", (HttpRequest http) =>
        {
            if (Refused(http, "transactions_r") is { } refusal) return refusal;
            long? Query(string name) => long.TryParse(http.Query[name], out var value) ? value : null;
            var (field, min, max) = Query("minModified") is { } since ? ("updatedAt", since, Query("maxModified")) : ("createdAt", Query("minCreated"), Query("maxCreated"));
            bool Within(JsonNode receipt) => receipt[field] is not { } at
                ? min is null && max is null
                : at.GetValue<DateTimeOffset>().ToUnixTimeSeconds() is var time && time >= (min ?? long.MinValue) && time <= (max ?? long.MaxValue);
            lock (gate) return Paged(http, receipts.Where(r => Within(r!)).Select(r => r!.DeepClone()));
        });

        app.MapPost("/api/etsy/receipts/{id:long}/tracking", (HttpRequest http, long id, JsonObject shipment) =>
        {
            if (Refused(http, "transactions_w") is { } refusal) return refusal;
            if (string.IsNullOrWhiteSpace((string?)shipment["trackingCode"]) || string.IsNullOrWhiteSpace((string?)shipment["carrierName"]))
                return Refusal("Indiquez le transporteur et le numéro de suivi.");
            lock (gate)
            {
                if (receipts.FirstOrDefault(r => (long)r!["remoteId"]! == id) is not { } receipt) return Results.NotFound();
                var now = DateTimeOffset.UtcNow;
                receipt["carrierName"] = (string?)shipment["carrierName"];
                receipt["trackingCode"] = (string?)shipment["trackingCode"];
                receipt["shippedAt"] = now;
                receipt["isShipped"] = true;
                receipt["status"] = "Completed";
                receipt["updatedAt"] = now;
                return Results.Json(receipt.DeepClone());
            }
        });

        // Etsy's public search: active listings (the shop's and the market's) whose title and tags hold every keyword.
        app.MapGet("/api/etsy/search", (HttpRequest http, string keywords) =>
        {
            var words = keywords.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lock (gate)
            {
                var own = listings.Where(l => (string?)l!["state"] == "active").Select(l => new JsonObject
                {
                    ["listingId"] = l!["remoteId"]!.DeepClone(), ["shopId"] = shopId, ["title"] = l["title"]!.DeepClone(),
                    ["price"] = l["price"]!.DeepClone(), ["currency"] = l["currency"]!.DeepClone(), ["tags"] = l["tags"]?.DeepClone(),
                });
                var found = own.Concat(market.Select(m => m!.DeepClone().AsObject()))
                    .Where(l => words.All(w => ((string)l["title"]! + " " + string.Join(' ', l["tags"]?.AsArray().Select(t => (string?)t) ?? [])).ToLowerInvariant().Contains(w)))
                    .Select(l => { l.Remove("tags"); l["url"] = "https://www.etsy.com/listing/" + l["listingId"]; return (JsonNode)l; });
                return Paged(http, found);
            }
        });

        // A listing's public page on Etsy (the program's "view online").
        app.MapGet("/listing/{id:long}", (HttpRequest http, long id) =>
        {
            lock (gate)
            {
                if (Listing(id) is not { } listing || (string?)listing["state"] != "active") return Page("Etsy", "<h1>Sorry, this item is unavailable.</h1>", 404);
                var photos = string.Concat(Images(http, listing).Select(i => $"<img src=\"{WebUtility.HtmlEncode((string?)i!["url_570xN"])}\" alt=\"{WebUtility.HtmlEncode((string?)i["alt_text"])}\" width=\"285\">"));
                return Page((string)listing["title"]!, $"<h1>{WebUtility.HtmlEncode((string?)listing["title"])}</h1><p>{listing["price"]} {listing["currency"]} · {WebUtility.HtmlEncode((string?)shop["name"])}</p>{photos}<p>{WebUtility.HtmlEncode((string?)listing["description"])}</p>");
            }
        });

        // Device pairing (backend.example): a code made by a connected device gives another device its own session.
        app.MapPost("/api/connections/pair", (HttpRequest http, JsonObject body) =>
        {
            lock (gate)
            {
                if (Refused(http, null) is { } refusal) return refusal;
                if ((string?)body["platform"] != "etsy") return Refusal("Seules les connexions Etsy sont jumelées ici.");
                var code = RandomNumberGenerator.GetString("23456789ABCDEFGHJKLMNPQRSTUVWXYZ", 8);
                var expiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
                pairings[code] = new PairingCode("etsy", tokens[((string)http.Headers.Authorization!)[7..]].Scopes, expiresAt);
                return Results.Json(new JsonObject { ["code"] = code, ["expiresAt"] = expiresAt });
            }
        });

        app.MapPost("/api/connections/pair/redeem", (HttpRequest http, JsonObject body) =>
        {
            lock (gate)
            {
                if ((string?)body["code"] is not { } code || !pairings.Remove(code.ToUpperInvariant(), out var pairing)
                    || pairing.ExpiresAt <= DateTimeOffset.UtcNow || pairing.Platform != (string?)body["platform"])
                    return Refusal("Ce code appareil est invalide ou expiré.");
                var session = Issue(pairing.Scopes);
                session["backendUrl"] = Origin(http) + "/";
                session["shop"] = shop.DeepClone();
                return Results.Json(new JsonObject { ["platform"] = pairing.Platform, ["session"] = session });
            }
        });

        app.MapDelete("/api/connections/session", (HttpRequest http) =>
        {
            lock (gate)
            {
                if (Refused(http, null) is { } refusal) return refusal;
                tokens.Remove(((string)http.Headers.Authorization!)[7..]);
                return Results.Json(new JsonObject());
            }
        });
    }
}
