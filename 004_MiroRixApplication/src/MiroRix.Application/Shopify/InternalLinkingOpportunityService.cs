/*
 * Immutable records carry the output of an internal-link analysis: edges joining a source item to
 * a target item, hrefs that have a path but no target, suggested links with shared terms and an
 * HTML preview, and per-item link counts. One aggregate record bundles these lists with two
 * integer link counts.
 */
using MiroRix.Domain.Entities;

namespace MiroRix.Application.Shopify;

public sealed record InternalLinkEdge(
    string SourceId,
    string SourceTitle,
    string TargetId,
    string TargetTitle,
    string Href,
    string AnchorText,
    string SourceType,
    string TargetType);

/// <summary>
/// Unlike an edge, this has no target fields, only the source, the href and a path.
/// </summary>
public sealed record InternalLinkUnresolvedPath(
    string SourceId,
    string SourceTitle,
    string Href,
    string Path);

public sealed record InternalLinkSuggestion(
    string SourceId,
    string SourceTitle,
    string TargetId,
    string TargetTitle,
    string TargetUrl,
    string AnchorText,
    IReadOnlyList<string> SharedTerms,
    string HtmlPreview);

public sealed record InternalLinkNodeMetrics(
    InternalLinkContent Content,
    int IncomingCount,
    int OutgoingCount);

/// <summary>
/// Nodes, Links, UnresolvedPaths and Suggestions are separate lists, and nothing here ties their
/// lengths together.
/// </summary>
public sealed record InternalLinkAnalysisResult(
    IReadOnlyList<InternalLinkNodeMetrics> Nodes,
    IReadOnlyList<InternalLinkEdge> Links,
    IReadOnlyList<InternalLinkUnresolvedPath> UnresolvedPaths,
    IReadOnlyList<InternalLinkSuggestion> Suggestions,
    int ExternalLinkCount,
    int IgnoredLinkCount);
