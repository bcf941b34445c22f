/*
 * Builds an internal-link graph for storefront content by parsing each item's description HTML,
 * resolving every anchor href against the storefront base and matching its normalized path to
 * another item's canonical products or collections path. Analyze drops duplicate items, sorts each
 * link into an edge, an unresolved path, an external link or an invalid link, then counts incoming
 * and outgoing edges per item. BuildSuggestions uses those counts to pick, for each product with
 * no outgoing links, one published product that shares the most relationship terms, and writes a
 * ready HTML snippet for it. The path helpers lowercase and unescape so that hrefs and canonical
 * paths compare equal despite case or percent-encoding.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using System.Net;

namespace MiroRix.Application.Shopify;

public static class ShopifyInternalLinkAnalyzer
{
    public static InternalLinkAnalysisResult Analyze(IEnumerable<InternalLinkContent> source, Uri storefrontBase)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Rejects relative, non-HTTPS or credential-bearing base URLs, because hrefs are resolved
        // against it and its host and port decide what counts as internal.
        if (!storefrontBase.IsAbsoluteUri || storefrontBase.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(storefrontBase.UserInfo))
        {
            throw new ArgumentException("A public HTTPS storefront URL is required.", nameof(storefrontBase));
        }

        // Items missing an id or handle are dropped, and for a repeated id only the first
        // occurrence is kept.
        var nodes = source
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Handle))
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // Keys are unescaped canonical paths compared ignoring case, matching what NormalizePath
        // yields: handle "Blue Mug" gives "/products/Blue%20Mug", stored as "/products/Blue Mug".
        // Any type other than Collection or Collections maps under /products, and two items with
        // the same key make ToDictionary throw.
        var nodesByPath = nodes.ToDictionary(item => Uri.UnescapeDataString(CanonicalPath(item.EntityType, item.Handle)), StringComparer.OrdinalIgnoreCase);
        var edges = new List<InternalLinkEdge>();
        var unresolved = new List<InternalLinkUnresolvedPath>();
        var parser = new HtmlParser();
        var externalLinkCount = 0;
        var invalidLinkCount = 0;

        foreach (var node in nodes)
        {
            var document = parser.ParseDocument(node.DescriptionHtml ?? "");
            foreach (var anchor in document.QuerySelectorAll("a[href]"))
            {
                var rawHref = anchor.GetAttribute("href")?.Trim();
                // Blank hrefs, control characters and backslashes are counted invalid before any
                // URI parsing.
                if (string.IsNullOrWhiteSpace(rawHref) || rawHref.Any(char.IsControl) || rawHref.Contains('\\'))
                {
                    invalidLinkCount++;
                    continue;
                }
                // Relative hrefs resolve against the base, so "/products/mug" becomes a same-host
                // link; schemes such as mailto fail the http/https test and count as invalid.
                if (!Uri.TryCreate(storefrontBase, rawHref, out var resolved) ||
                    resolved.Scheme is not ("https" or "http") ||
                    !string.IsNullOrEmpty(resolved.UserInfo))
                {
                    invalidLinkCount++;
                    continue;
                }
                // Port is compared too: an http link to the same host has port 80 against the
                // base's 443 and counts as external.
                if (!resolved.Host.Equals(storefrontBase.Host, StringComparison.OrdinalIgnoreCase) ||
                    resolved.Port != storefrontBase.Port)
                {
                    externalLinkCount++;
                    continue;
                }

                // For example "/en/Products/Blue%20Mug/extra" normalizes to "/products/blue mug".
                var path = NormalizePath(resolved.AbsolutePath);
                if (!IsShopifyContentPath(path))
                {
                    invalidLinkCount++;
                    continue;
                }
                // Content paths with no matching item, including every /pages and /blogs path
                // since items only key under products or collections, are reported unresolved with
                // both the raw href and the normalized path.
                if (!nodesByPath.TryGetValue(path, out var target))
                {
                    unresolved.Add(new InternalLinkUnresolvedPath(node.Id, node.Title, rawHref, path));
                    continue;
                }

                edges.Add(new InternalLinkEdge(
                    node.Id, node.Title, target.Id, target.Title, rawHref,
                    NormalizeAnchor(anchor.TextContent), node.EntityType, target.EntityType));
            }
        }

        // Each anchor is its own edge, so two links to the same target count twice, and a
        // self-link counts as both incoming and outgoing.
        var incomingCounts = edges.GroupBy(link => link.TargetId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var outgoingCounts = edges.GroupBy(link => link.SourceId, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        // Items with no edges get zero from GetValueOrDefault.
        var metrics = nodes.Select(item => new InternalLinkNodeMetrics(
            item,
            incomingCounts.GetValueOrDefault(item.Id),
            outgoingCounts.GetValueOrDefault(item.Id)))
            .ToArray();
        var suggestions = BuildSuggestions(metrics, storefrontBase);
        return new InternalLinkAnalysisResult(metrics, edges, unresolved, suggestions, externalLinkCount, invalidLinkCount);
    }

    private static IReadOnlyList<InternalLinkSuggestion> BuildSuggestions(IReadOnlyList<InternalLinkNodeMetrics> nodes, Uri storefrontBase)
    {
        // Only items whose type is exactly "product" (case-sensitive) and that are published can
        // become suggestion targets.
        var products = nodes
            .Where(node => node.Content.EntityType == "product" && node.Content.IsPublished)
            .ToArray();
        var productsByTerm = new Dictionary<string, List<InternalLinkNodeMetrics>>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in products)
        {
            foreach (var term in NormalizeTerms(product.Content.RelationshipTerms))
            {
                if (!productsByTerm.TryGetValue(term, out var productsForTerm))
                {
                    productsByTerm[term] = productsForTerm = [];
                }
                productsForTerm.Add(product);
            }
        }

        var suggestions = new List<InternalLinkSuggestion>();
        // Isolated products need zero outgoing edges but need not be published.
        foreach (var isolated in nodes.Where(node => node.Content.EntityType == "product" && node.OutgoingCount == 0))
        {
            var terms = NormalizeTerms(isolated.Content.RelationshipTerms);
            var candidates = new Dictionary<string, (InternalLinkNodeMetrics Product, List<string> MatchedTerms)>(StringComparer.Ordinal);
            foreach (var term in terms)
            {
                if (!productsByTerm.TryGetValue(term, out var productsForTerm))
                {
                    continue;
                }
                foreach (var product in productsForTerm)
                {
                    if (product.Content.Id == isolated.Content.Id)
                    {
                        continue;
                    }
                    // The tuple is a value copy; writing it back below is what adds a new
                    // candidate, while the list it holds is shared.
                    if (!candidates.TryGetValue(product.Content.Id, out var candidate))
                    {
                        candidate = (product, []);
                    }
                    candidate.MatchedTerms.Add(term);
                    candidates[product.Content.Id] = candidate;
                }
            }

            // Ranks by number of shared terms, then by title ignoring case in the current culture;
            // with no candidates FirstOrDefault yields a default tuple whose Product is null.
            var target = candidates.Values
                .OrderByDescending(candidate => candidate.MatchedTerms.Count)
                .ThenBy(candidate => candidate.Product.Content.Title, StringComparer.CurrentCultureIgnoreCase)
                .FirstOrDefault();
            if (target.Product is null)
            {
                continue;
            }

            // "Produit" is not a collection type, so CanonicalPath yields a /products path with
            // the escaped handle.
            var path = CanonicalPath("Produit", target.Product.Content.Handle);
            var href = new Uri(storefrontBase, path).AbsoluteUri;
            var anchor = target.Product.Content.Title.Trim();
            if (anchor.Length == 0)
            {
                continue;
            }
            // Matched terms keep the order in which the isolated product's term set yielded them,
            // cut to three; href and anchor are HTML-encoded in the snippet.
            suggestions.Add(new InternalLinkSuggestion(
                isolated.Content.Id,
                isolated.Content.Title,
                target.Product.Content.Id,
                target.Product.Content.Title,
                href,
                anchor,
                target.MatchedTerms.Take(3).ToArray(),
                $"<p><a href=\"{WebUtility.HtmlEncode(href)}\">{WebUtility.HtmlEncode(anchor)}</a></p>"));
        }
        return suggestions;
    }

    /// <summary>
    /// Lowercases, splits on whitespace, hyphens, underscores and commas, and keeps tokens longer
    /// than two characters: "Blue-mug, XL" gives {"blue", "mug"}; null entries contribute nothing.
    /// </summary>
    private static HashSet<string> NormalizeTerms(IEnumerable<string> values) => values
        .SelectMany(value => (value ?? "").ToLowerInvariant()
            .Split([' ', '\t', '\r', '\n', '-', '_', ','], StringSplitOptions.RemoveEmptyEntries))
        .Where(value => value.Length > 2)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static bool IsShopifyContentPath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2)
        {
            return false;
        }

        // Any products, collections or pages segment anywhere qualifies; a blogs segment needs at
        // least three segments overall, so "/blogs/news" is rejected.
        if (segments.Any(segment => segment.Equals("products", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("collections", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("pages", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        return segments.Any(segment => segment.Equals("blogs", StringComparison.OrdinalIgnoreCase)) && segments.Length >= 3;
    }

    private static string CanonicalPath(string entityType, string handle)
    {
        var isCollection = entityType.Equals("Collection", StringComparison.OrdinalIgnoreCase) ||
            entityType.Equals("Collections", StringComparison.OrdinalIgnoreCase);
        // Only the handle is trimmed and escaped; Analyze unescapes the result for its keys, while
        // BuildSuggestions keeps it escaped to form a URL.
        return "/" + (isCollection ? "collections" : "products") + "/" + Uri.EscapeDataString(handle.Trim());
    }

    private static string NormalizePath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Paths with fewer than two segments come back lowercased but not unescaped.
        if (segments.Length < 2)
        {
            return "/" + string.Join('/', segments).ToLowerInvariant();
        }
        // The last products, collections or pages segment is the root, so locale or other prefixes
        // before it are dropped.
        var root = Array.FindLastIndex(segments, segment =>
            segment.Equals("products", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("collections", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("pages", StringComparison.OrdinalIgnoreCase));
        if (root < 0)
        {
            root = Array.FindLastIndex(segments, segment => segment.Equals("blogs", StringComparison.OrdinalIgnoreCase));
            // A blog path keeps blog and article: "/blogs/News/Post" gives "/blogs/news/post".
            // With too few segments after blogs, root stays on blogs and the code below yields a
            // two-segment path that IsShopifyContentPath rejects.
            if (root >= 0 && root + 2 < segments.Length)
            {
                return "/blogs/" +
                    Uri.UnescapeDataString(segments[root + 1]).ToLowerInvariant() + "/" +
                    Uri.UnescapeDataString(segments[root + 2]).ToLowerInvariant();
            }
        }
        if (root < 0 || root + 1 >= segments.Length)
        {
            return "/" + string.Join('/', segments).ToLowerInvariant();
        }

        var entity = segments[root].ToLowerInvariant();
        string handle;
        // If unescaping throws, the lowercased raw path is returned instead.
        try
        {
            handle = Uri.UnescapeDataString(segments[root + 1]).ToLowerInvariant();
        }
        catch (UriFormatException)
        {
            return "/" + string.Join('/', segments).ToLowerInvariant();
        }
        return "/" + entity + "/" + handle;
    }

    /// <summary>
    /// A null separator array splits on whitespace, so "  Blue\n Mug " becomes "Blue Mug".
    /// </summary>
    private static string NormalizeAnchor(string text) => string.Join(' ', (text ?? "")
        .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
