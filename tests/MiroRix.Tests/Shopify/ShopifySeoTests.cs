/*
 * Checks SEO scoring for products, collections and content, and the dashboard filters built on the
 * product score. Scores are expected as exact values with their bucket, and a pending draft is
 * scored in place of the product's stored fields.
 */
using MiroRix.Application.Shopify;

namespace MiroRix.Tests.Shopify;

public sealed class ShopifySeoTests
{
    /// <summary>
    /// 25 words, enough body text for the description checks in these tests to pass.
    /// </summary>
    private static readonly string Words25 = string.Join(' ', Enumerable.Repeat("argile", 25));

    /// <summary>
    /// Product helper shared with the reports tests. Passing alt adds one image with that alt text,
    /// and inCollection adds one collection.
    /// </summary>
    internal static ShopifyProduct Product(int n, string title, string seoTitle = "", string seoDescription = "", string description = "",
        string status = "ACTIVE", string? alt = null, bool inCollection = false) => new()
    {
        Id = "gid://shopify/Product/" + n, Title = title, Handle = "p" + n, Status = status, DescriptionHtml = description,
        SeoTitle = seoTitle, SeoDescription = seoDescription, UpdatedAt = "2026-05-01T00:00:00Z",
        Media = alt is null ? [] : [new ShopifyMedia("IMAGE", "https://cdn.shopify.com/" + n + ".jpg", "", alt)],
        Collections = inCollection ? [new ShopifyCollection("gid://shopify/Collection/1", "Céramique")] : [],
    };

    [Fact]
    public void Product_score_follows_the_draft_and_feeds_the_dashboard_filters()
    {
        var good = Product(1, "Mug en grès", "Mug en grès émaillé tourné à la main", new string('d', 100), $"<p>{Words25}</p>", alt: "Mug bleu", inCollection: true);
        var weak = Product(2, "Bol", alt: "");
        var twin = Product(3, "Assiette", "Vaisselle en grès", status: "DRAFT");
        var twin2 = Product(4, "Carafe", " vaisselle en GRÈS ", status: "ARCHIVED");
        var untitled = Product(5, "");
        var catalog = new[] { good, weak, twin, twin2, untitled };
        var draft = new ShopifyDraft(weak.Id, "Bol", $"<p>{Words25}</p>", "Bol à soupe en grès tourné à la main", new string('d', 90), [], weak.UpdatedAt, DateTimeOffset.UtcNow);

        var goodScore = ShopifySeoScoringService.Evaluate(good, null);
        Assert.Equal((100, ShopifyScoreBucket.Good), (goodScore.Score, goodScore.Bucket));
        var weakScore = ShopifySeoScoringService.Evaluate(weak, null);
        // Only two checks pass for the weak product, and the four failing codes come back in this
        // order.
        Assert.Equal((33, ShopifyScoreBucket.Low), (weakScore.Score, weakScore.Bucket));
        Assert.Equal(["SEO_TITLE", "SEO_DESCRIPTION", "DESCRIPTION", "ALT"], weakScore.Checks.Where(c => !c.Passed).Select(c => c.Code));
        // The draft fills the SEO title, SEO description and body, leaving only ALT failing. The
        // score rises from 33 to 83 and the bucket to Good.
        Assert.Equal((83, ShopifyScoreBucket.Good), (ShopifyDashboardQueries.Score(weak, draft), ShopifySeoScoringService.Evaluate(weak, draft).Bucket));
        // An empty title makes the product unscored rather than low.
        Assert.Equal(ShopifyScoreBucket.Unscored, ShopifySeoScoringService.Evaluate(untitled, null).Bucket);

        // Joins the last digit of each matching id; the draft is applied only to the product it
        // belongs to.
        string Matched(string filter, ShopifyDraft? d = null) =>
            string.Join(",", catalog.Where(p => ShopifyDashboardQueries.Matches(p, filter, catalog, d?.ProductId == p.Id ? d : null)).Select(p => p.Id[^1]));
        // The archived product 4 matches none of the filters checked here, even where its fields
        // would fit.
        Assert.Equal("1,2,5", Matched("DASH_ACTIVE"));
        Assert.Equal("2,3,5", Matched("DASH_SEO_DESCRIPTION"));
        Assert.Equal("2", Matched("DASH_ALT"));
        Assert.Equal("5", Matched("DASH_NO_IMAGE"));
        Assert.Equal("2,3,5", Matched("DASH_NO_COLLECTION"));
        // Titles 3 and 4 are equal once trimmed and compared without case, yet only 3 is listed.
        Assert.Equal("3", Matched("DASH_DUP_TITLE"));
        // Product 5 is unscored, so it is absent from the low filter.
        Assert.Equal("2,3", Matched("DASH_LOW"));
        Assert.Equal("1,2", Matched("DASH_GOOD", draft));
        Assert.Equal("2", Matched("DASH_DRAFTS", draft));
        // The three empty SEO titles are not reported, and the two spellings of the same title
        // come out as a single value.
        Assert.Equal(["vaisselle en grès"], ShopifyDashboardQueries.DuplicateValues(catalog.Select(p => p.SeoTitle)), StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void Collection_and_content_scores_share_the_buckets()
    {
        var full = ShopifyCollectionSeoScoringService.Evaluate("Céramique", "Céramique artisanale en grès tournée à la main", new string('d', 80), Words25);
        // Only one of the collection checks passes for the bare collection. The blank title also
        // scores 25, but its bucket is Unscored.
        var bare = ShopifyCollectionSeoScoringService.Evaluate("Céramique", null, null, "Bols et mugs.");
        var untitled = ShopifyCollectionSeoScoringService.Evaluate(" ", "Céramique artisanale en grès tournée à la main", null, null);
        Assert.Equal([(100, ShopifyScoreBucket.Good), (25, ShopifyScoreBucket.Low), (25, ShopifyScoreBucket.Unscored)],
            new[] { full, bare, untitled }.Select(r => (r.Score, r.Bucket)));

        var article = ShopifyContentSeoScoringService.Evaluate(new ShopifyContentDetail("gid://shopify/Article/1", "articles", "Entretenir le grès", "entretien",
            $"<p>{Words25}</p>", "", "Entretenir sa vaisselle en grès au quotidien", "", true, ""));
        var blog = ShopifyContentSeoScoringService.Evaluate("blogs", "Journal de l'atelier", "", new string('d', 120), null);
        // The article is scored on four checks and the blog on three.
        Assert.Equal((75, ShopifyScoreBucket.Medium, 4), (article.Score, article.Bucket, article.Checks.Count));
        Assert.Equal((66, ShopifyScoreBucket.Medium, 3), (blog.Score, blog.Bucket, blog.Checks.Count));
    }
}
