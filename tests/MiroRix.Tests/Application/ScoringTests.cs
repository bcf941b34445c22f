/*
 * Checks four scoring services on one sample listing: the Etsy rule score, the SEO checklist, the
 * media quality score and the clarity checks. Most tests score a complete listing that must reach
 * 100 or pass every check, then a weak or bare one, and assert which rules fail, with their status
 * and advice text. The shared Title, Description, Tags and FullMedia values are built to pass
 * every rule, so editing them or any rule threshold can break the full-score assertions. Absent
 * media is expected to be left unevaluated rather than counted as a failure.
 */
using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Domain.Scoring;

namespace MiroRix.Tests.Application;

public sealed class ScoringTests
{
    internal const string Title = "Mug en céramique personnalisé, tasse à café, cadeau prénom";
    /// <summary>
    /// Contains the main keyword and is HTML with a paragraph and a list, so the description rules
    /// must read through the markup to pass.
    /// </summary>
    internal const string Description = "<p>Ce mug en céramique est une tasse à café unique. Un cadeau prénom pour offrir.</p>"
        + "<ul><li>Contenance 350 ml</li><li>Lavable au lave-vaisselle</li></ul>";
    /// <summary>
    /// Thirteen multi-word tags, each distinct; the first equals the main keyword, which the tag
    /// rules need for a full score.
    /// </summary>
    internal static readonly string[] Tags =
    [
        "mug en céramique", "tasse à café", "cadeau prénom", "mug personnalisé", "cadeau maman", "tasse thé fleurie",
        "vaisselle artisanale", "cadeau fête des pères", "mug original", "poterie faite main", "cadeau anniversaire",
        "céramique artisanale", "déco cuisine"
    ];

    private static readonly ListingMediaAudit FullMedia = new()
    {
        Photos = Enumerable.Range(0, 5).Select(_ => new PhotoAudit(2400, 2400, "Mug en céramique blanc")).ToList(),
        Videos = [new VideoAudit(1920, 1080)],
    };

    [Fact]
    public void Etsy_score_is_full_for_a_complete_listing_and_low_for_a_weak_one_naming_the_failed_rules()
    {
        var complete = EtsySeoScoringService.Evaluate(Title, Description, Tags, "mug en céramique");
        Assert.Equal(100, complete.Score);
        // Only evaluable rules are checked, because a rule that cannot be judged has no meaningful
        // pass status.
        Assert.All(complete.Rules.Where(r => r.Evaluable), r => Assert.Equal(RuleStatus.Pass, r.Status));

        var weak = EtsySeoScoringService.Evaluate("mug mug", "", ["mug"]);
        Assert.True(weak.Score < 50, $"score {weak.Score}");
        var failed = weak.Rules.Where(r => r.Evaluable && r.Status != RuleStatus.Pass).Select(r => r.RuleId).ToList();
        // Assert.Equal compares in order, so this pins the order in which Evaluate lists its rules
        // as well as which ones fail.
        Assert.Equal(new[] { "TITLE_REPEAT", "TAG_COUNT", "TAG_PHRASES", "DESC_KEYWORDS", "DESC_READABILITY" }, failed);
        // An empty description makes the keyword rule blocking, not just a warning.
        Assert.Equal(RuleStatus.Blocking, weak.Rules.Single(r => r.RuleId == "DESC_KEYWORDS").Status);
        Assert.Contains("mug (2×)", weak.Rules.Single(r => r.RuleId == "TITLE_REPEAT").Advice);
    }

    [Fact]
    public void Seo_checklist_score_is_full_for_a_complete_listing_and_low_for_a_weak_one_naming_the_failed_rules()
    {
        var complete = SeoScoringService.Evaluate(Title, Description, Tags, "céramique", "mug en céramique", media: FullMedia);
        Assert.Equal(100, complete.Score);
        Assert.All(complete.Checklist, c => Assert.True(c.Passed && c.IsEvaluated, c.Label));

        var weak = SeoScoringService.Evaluate("MUG MUG BLANC", "", ["mug"], "");
        Assert.True(weak.Score < 50, $"score {weak.Score}");
        Assert.Contains(weak.Checklist, c => !c.Passed && c.Label.StartsWith("Description renseignée"));
        // The title is all capitals, yet the help names "mug" in lower case, so repeated words are
        // compared and reported case-insensitively.
        Assert.Contains(weak.Checklist, c => !c.Passed && c.Help.StartsWith("Mots répétés dans votre titre : mug (2 fois)"));
        Assert.Contains(weak.Checklist, c => !c.Passed && c.Label.StartsWith("Titre sans majuscules excessives"));
        // Without media the photo and video criteria are left to check, not counted as failures.
        Assert.Contains(weak.Checklist, c => !c.IsEvaluated && c.Label.StartsWith("Présence d’une vidéo"));
    }

    [Fact]
    public void Quality_score_counts_only_the_media_that_are_known()
    {
        // With no photo count and no media the score is null rather than zero, keeping "nothing
        // known" apart from a poor result.
        Assert.Null(ListingQualityScoringService.Evaluate(null, null).Score);

        var imported = ListingQualityScoringService.Evaluate(3, null);
        Assert.Equal(60, imported.Score);
        Assert.Equal(33, imported.Coverage);

        var etsy = ListingQualityScoringService.Evaluate(null, new ListingMediaAudit
        {
            Photos = [new PhotoAudit(2400, 2400, "Mug blanc"), new PhotoAudit(800, 600, "")],
            Videos = [],
        });
        Assert.Equal(RuleStatus.Warning, etsy.Rules.Single(r => r.RuleId == "PHOTO_ALT_TEXT").Status);
        Assert.Equal(RuleStatus.Blocking, etsy.Rules.Single(r => r.RuleId == "VIDEO_PRESENCE").Status);
        Assert.False(etsy.Rules.Single(r => r.RuleId == "VIDEO_RESOLUTION").Applicable);
        // The figures in the note add up to 4 + 3 + 3 + 0 = 10 out of 10 + 5 + 5 + 5 = 25, which
        // is 40; the inapplicable video resolution rule is left out of the total.
        Assert.Equal(40, etsy.Score); // photos 4/10, resolution 3/5 (rounded), alt text 3/5 (rounded), video 0/5
        Assert.Equal(100, ListingQualityScoringService.Evaluate(null, FullMedia).Score);
    }

    [Fact]
    public void Clarity_checks_find_the_product_facts_and_leave_unknown_alt_texts_open()
    {
        var complete = ListingClarityAnalysis.Evaluate(Title, Description, null, "mug en céramique", FullMedia);
        Assert.All(complete, c => Assert.True(c.Detected, c.Label));

        var bare = ListingClarityAnalysis.Evaluate("Joli cadeau", "<p>Un joli cadeau à offrir.</p>", "", "mug en céramique", null);
        // The fifth check gets null, not false, because no media was given, so its alt texts
        // cannot be judged.
        Assert.Equal(new bool?[] { false, false, false, false, null }, bare.Select(c => c.Detected));
    }
}
