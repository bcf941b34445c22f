using System.Net.Http.Headers;
using System.Text.Json;
using MiroRix.Application.Social;
using MiroRix.Domain.Social;

namespace MiroRix.Infrastructure.Social.Discovery;

/// <summary>
/// Découvre les comptes et supports d'une connexion à partir du jeton qu'elle
/// conserve. Le jeton passe ici en paramètre de lecture seule et n'est jamais conservé.
///
/// Facebook — <c>me/accounts</c> énumère les Pages auxquelles l'utilisateur a
/// accordé l'accès. Instagram — une Page liée expose son compte professionnel via
/// <c>instagram_business_account</c>. Pinterest — l'API renvoie un compte
/// autorisateur (son pseudonyme) : l'unité de publication est l'ensemble des
/// tableaux accessibles. Aucun jeton propre n'est renvoyé pour ce compte :
/// l'API ne rattache pas un jeton par tableau.
/// </summary>
public sealed class SocialAccountDiscovery : ISocialAccountDiscovery
{
    private readonly HttpClient _http;
    private readonly SocialProvidersOptions _options;

    public SocialAccountDiscovery(HttpClient http, SocialProvidersOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>
    /// Any network other than Facebook or Instagram is treated as Pinterest.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredAccount>> DiscoverAsync(
        SocialNetwork network, string accessToken, CancellationToken ct = default) =>
        network switch
        {
            SocialNetwork.Facebook => DiscoverFacebookAsync(accessToken, ct),
            SocialNetwork.Instagram => DiscoverInstagramAsync(accessToken, ct),
            _ => DiscoverPinterestAsync(accessToken, ct),
        };

    private string Url(SocialNetwork network, string path)
    {
        // Missing configuration throws InvalidOperationException, which TryGetAsync does not
        // catch.
        var config = _options.For(network)
            ?? throw new InvalidOperationException($"Config absente pour {network}.");
        // Trims the trailing slash so the base does not end up with "//". Example: base "api/",
        // version "v1", path "boards" gives "api/v1/boards".
        return $"{config.ApiBaseUrl.TrimEnd('/')}/{config.ApiVersion}/{path}";
    }

    private async Task<JsonElement> GetAsync(string url, string token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so an error message can be pulled from it.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Les fournisseurs renvoient un message lisible (« Aucune page Facebook
            // n'a été trouvée pour ce profil »), pas seulement un code d'erreur.
            throw new SocialDiscoveryException(DescribeError(body, (int)response.StatusCode));
        }
        // An empty success body becomes an empty object, which Items turns into no entries. A
        // non-JSON body throws JsonException, which TryGetAsync does not catch.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        // Clone is needed because the document is disposed when the method returns.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Extrait le message d'une erreur fournisseur (format OAuth
    /// <c>{"error":{"message":...}}</c>), avec le code HTTP par repli.
    /// </summary>
    private static string DescribeError(string body, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // The nested OAuth message wins over a top-level "message". Example:
                // {"error":{"message":"X"}} with 403 gives "X (HTTP 403)."
                if (root.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.Object
                    && error.TryGetProperty("message", out var message)
                    && message.ValueKind == JsonValueKind.String)
                {
                    return $"{message.GetString()} (HTTP {status}).";
                }
                if (root.TryGetProperty("message", out var plain) && plain.ValueKind == JsonValueKind.String)
                {
                    return $"{plain.GetString()} (HTTP {status}).";
                }
            }
        }
        catch (JsonException) { }
        return $"Le fournisseur a répondu HTTP {status}.";
    }

    private async Task<IReadOnlyList<DiscoveredAccount>> DiscoverFacebookAsync(string token, CancellationToken ct)
    {
        var root = await GetAsync(Url(SocialNetwork.Facebook, "me/accounts?fields=id,name,access_token"), token, ct);
        var result = new List<DiscoveredAccount>();
        foreach (var page in Items(root))
        {
            // Str returns null for a non-string id, so such a page is skipped.
            var id = Str(page, "id");
            if (id is null)
            {
                continue;
            }
            result.Add(new DiscoveredAccount(
                SocialNetwork.Facebook, id, Str(page, "name") ?? id,
                Str(page, "access_token"),
                Array.Empty<DiscoveredBoard>()));
        }

        // Repli : un compte sans aucune Page à gérer renvoie liste vide, alors que
        // les Pages accordées via granular_scopes restent atteignables par leur
        // identifiant. Une Page illisible est ignorée.
        if (result.Count == 0)
        {
            // Pages are fetched one request at a time, and only when me/accounts returned nothing
            // usable.
            foreach (var id in await GrantedPageIdsAsync(token, ct))
            {
                var page = await TryGetAsync(Url(SocialNetwork.Facebook, id + "?fields=id,name,access_token"), token, ct);
                if (page is null)
                {
                    continue;
                }
                var pageId = Str(page.Value, "id");
                if (pageId is null)
                {
                    continue;
                }
                result.Add(new DiscoveredAccount(
                    SocialNetwork.Facebook, pageId, Str(page.Value, "name") ?? pageId,
                    Str(page.Value, "access_token"),
                    Array.Empty<DiscoveredBoard>()));
            }
        }
        return result;
    }

    private async Task<IReadOnlyList<DiscoveredAccount>> DiscoverInstagramAsync(string token, CancellationToken ct)
    {
        var root = await GetAsync(Url(SocialNetwork.Instagram, "me/accounts?fields=name,access_token,instagram_business_account{id,username}"), token, ct);
        var result = new List<DiscoveredAccount>();
        foreach (var page in Items(root))
        {
            // A page without a linked business account adds nothing, so pages alone never appear
            // here.
            AddInstagram(result, page);
        }

        // Repli : un compte sans aucune Page à gérer renvoie liste vide alors que
        // la Page liée reste atteignable par son identifiant.
        if (result.Count == 0)
        {
            foreach (var id in await GrantedPageIdsAsync(token, ct))
            {
                var page = await TryGetAsync(Url(SocialNetwork.Instagram, id + "?fields=name,access_token,instagram_business_account{id,username}"), token, ct);
                if (page is not null)
                {
                    AddInstagram(result, page.Value);
                }
            }
        }
        return result;
    }

    private static void AddInstagram(List<DiscoveredAccount> result, JsonElement page)
    {
        if (!page.TryGetProperty("instagram_business_account", out var ig) || ig.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        var id = Str(ig, "id");
        if (id is null)
        {
            return;
        }
        var username = Str(ig, "username");
        result.Add(new DiscoveredAccount(
            SocialNetwork.Instagram, id,
            username is null ? id : "@" + username,
            Str(page, "access_token"),
            Array.Empty<DiscoveredBoard>()));
    }

    /// <summary>
    /// Identifiants des Pages accordées, extraits des <c>granular_scopes</c>
    /// (<c>pages_*</c>) renvoyés par <c>debug_token</c> pour ce jeton. Échec
    /// silencieux : si <c>debug_token</c> échoue, la liste est simplement vide.
    /// </summary>
    private async Task<IReadOnlyList<string>> GrantedPageIdsAsync(string token, CancellationToken ct)
    {
        // The token is sent twice: escaped as input_token, and as the bearer.
        var root = await TryGetAsync(Url(SocialNetwork.Facebook, "debug_token?input_token=" + Uri.EscapeDataString(token)), token, ct);
        if (root is null
            || !root.Value.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("granular_scopes", out var scopes)
            || scopes.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }
        // The HashSet removes a page id that is listed under several pages_* scopes. The order of
        // the returned list is not specified.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var scope in scopes.EnumerateArray())
        {
            var name = Str(scope, "scope");
            if (name is null || !name.StartsWith("pages_", StringComparison.Ordinal)
                || !scope.TryGetProperty("target_ids", out var targetIds) || targetIds.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var id in targetIds.EnumerateArray())
            {
                var value = id.ValueKind == JsonValueKind.String ? id.GetString()
                    : id.ValueKind == JsonValueKind.Number ? id.GetRawText() : null;
                if (!string.IsNullOrEmpty(value))
                {
                    ids.Add(value);
                }
            }
        }
        return ids.ToList();
    }

    /// <summary>
    /// Lit un nœud de l'API en ignorant une erreur (autorisation manquante sur ce
    /// nœud précis, par exemple) : la découverte générale n'a pas à échouer sur un
    /// champ ou un nœud optionnel.
    /// </summary>
    private async Task<JsonElement?> TryGetAsync(string url, string token, CancellationToken ct)
    {
        try
        {
            return await GetAsync(url, token, ct);
        }
        catch (SocialDiscoveryException)
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<DiscoveredAccount>> DiscoverPinterestAsync(string token, CancellationToken ct)
    {
        var user = await GetAsync(Url(SocialNetwork.Pinterest, "user_account"), token, ct);
        // Without a username, both the account id and its display name become "pinterest".
        var username = Str(user, "username") ?? "pinterest";

        var boards = new List<DiscoveredBoard>();
        string? bookmark = null;
        do
        {
            var boardsRoot = await GetAsync(Url(SocialNetwork.Pinterest,
                bookmark is null ? "boards" : "boards?bookmark=" + Uri.EscapeDataString(bookmark)), token, ct);
            boards.AddRange(Items(boardsRoot)
                .Select(b => new DiscoveredBoard(Str(b, "id") ?? "", Str(b, "name") ?? ""))
                .Where(b => b.Id.Length > 0));
            bookmark = Str(boardsRoot, "bookmark");
        }
        while (!string.IsNullOrEmpty(bookmark));

        return
        [
            new DiscoveredAccount(SocialNetwork.Pinterest, username, username, null, boards),
        ];
    }

    /// <summary>
    /// Les éléments d'un nœud de collection de l'API (<c>{"data":[...]}</c> ou
    /// <c>{"items":[...]}</c>) ; une liste vide si aucun de ces tableaux n'existe.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return [];
        }
        // When both exist, "data" is used and "items" is ignored.
        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
        {
            return data.EnumerateArray();
        }
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            return items.EnumerateArray();
        }
        return [];
    }

    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

/// <summary>Échec d'une requête de découverte, message du fournisseur inclus.</summary>
public sealed class SocialDiscoveryException(string message) : Exception(message);
