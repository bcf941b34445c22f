using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using MiroRix.Application.Content;

namespace MiroRix.Desktop.Controls;

/// <summary>
/// Host-replaceable localization hooks. Until a host assigns them, the language is "fr", Translate
/// returns its input unchanged and the table is empty.
/// </summary>
public static class EditorLocalization
{
    /// <summary>Returns the active UI language code.</summary>
    public static Func<string> CurrentLanguage { get; set; } = () => "fr";

    /// <summary>Translates a French-language text constant into the active UI language.</summary>
    public static Func<string, string> Translate { get; set; } = text => text;

    /// <summary>Returns the full French→current-language dictionary exposed to JavaScript editors.</summary>
    public static Func<IReadOnlyDictionary<string, string>> BuildTranslationTable { get; set; } = () => new Dictionary<string, string>();
}

/// <summary>Read-only description renderer built from Avalonia inlines.</summary>
public class HighlightedHtmlText : Border
{
    /// <summary>Binds the listing description HTML.</summary>
    public static readonly StyledProperty<string?> ContentTextProperty = AvaloniaProperty.Register<HighlightedHtmlText, string?>(nameof(ContentText));
    /// <summary>Binds the tags to highlight inside the rendered description.</summary>
    public static readonly StyledProperty<IEnumerable<string>?> TagsProperty = AvaloniaProperty.Register<HighlightedHtmlText, IEnumerable<string>?>(nameof(Tags));
    /// <summary>Binds the focus keyword highlighted in the rendered description.</summary>
    public static readonly StyledProperty<string?> FocusKeywordProperty = AvaloniaProperty.Register<HighlightedHtmlText, string?>(nameof(FocusKeyword));
    /// <summary>Binds whether <see cref="ContentText"/> is HTML markup or plain text.</summary>
    public static readonly StyledProperty<bool> IsHtmlProperty = AvaloniaProperty.Register<HighlightedHtmlText, bool>(nameof(IsHtml), true);
    /// <summary>Binds an optional character-count marker in the rendered description.</summary>
    public static readonly StyledProperty<int?> CharacterLimitProperty = AvaloniaProperty.Register<HighlightedHtmlText, int?>(nameof(CharacterLimit));

    /// <summary>Gets or sets the listing HTML.</summary>
    public string? ContentText { get => GetValue(ContentTextProperty); set => SetValue(ContentTextProperty, value); }
    /// <summary>Gets or sets the tags to highlight.</summary>
    public IEnumerable<string>? Tags { get => GetValue(TagsProperty); set => SetValue(TagsProperty, value); }
    /// <summary>Gets or sets the focus keyword.</summary>
    public string? FocusKeyword { get => GetValue(FocusKeywordProperty); set => SetValue(FocusKeywordProperty, value); }
    /// <summary>Gets or sets whether the content is HTML.</summary>
    public bool IsHtml { get => GetValue(IsHtmlProperty); set => SetValue(IsHtmlProperty, value); }
    /// <summary>Gets or sets the description-length marker offset.</summary>
    public int? CharacterLimit { get => GetValue(CharacterLimitProperty); set => SetValue(CharacterLimitProperty, value); }

    readonly SelectableTextBlock _text;
    System.Collections.Specialized.INotifyCollectionChanged? _observed;

    static readonly IBrush FocusBrush = new SolidColorBrush(Color.Parse("#A7EF9B")); // vert : mot-clé principal
    static readonly IBrush TagBrush = new SolidColorBrush(Color.Parse("#FFE889")); // jaune : tags
    static readonly IBrush MarkerBrush = new SolidColorBrush(Color.Parse("#F27C2E")); // orange : repère de longueur

    /// <summary>Initializes the selectable text surface.</summary>
    public HighlightedHtmlText()
    {
        _text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black, FontSize = 13, FontWeight = FontWeight.Normal, LineHeight = 19 };
        Child = _text;
    }

    /// <summary>Rebuilds rendered inlines when the source HTML or highlighting options change.</summary>
    /// <param name="change">Property change details.</param>
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Resubscribe before the rebuild below so the control is already watching the new
        // collection when it renders.
        if (change.Property == TagsProperty)
            ObserveTags();
        if (change.Property == ContentTextProperty || change.Property == TagsProperty || change.Property == FocusKeywordProperty || change.Property == IsHtmlProperty || change.Property == CharacterLimitProperty)
            Rebuild();
    }

    /// <summary>Restores observation and rebuilds content for a live visual tree.</summary>
    /// <param name="e">Avalonia visual-tree event.</param>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Detaching drops the subscription, so reattaching must resubscribe. The rebuild picks up
        // tag edits made while detached.
        ObserveTags();
        Rebuild();
    }

    /// <summary>Stops observing tag collection changes before leaving the visual tree.</summary>
    /// <param name="e">Avalonia visual-tree event.</param>
    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        if (_observed is not null) _observed.CollectionChanged -= TagsChanged;
        _observed = null;
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>Observes observable tag collections so edit saves immediately update highlights.</summary>
    void ObserveTags()
    {
        // Unsubscribe from the previous collection before switching, or it keeps raising rebuilds
        // and keeps this control reachable from that collection.
        if (_observed is not null) _observed.CollectionChanged -= TagsChanged;
        _observed = Tags as System.Collections.Specialized.INotifyCollectionChanged;
        if (_observed is not null) _observed.CollectionChanged += TagsChanged;
    }

    /// <summary>Rebuilds rendered inlines after an observable tag collection changes.</summary>
    /// <param name="sender">Source collection.</param>
    /// <param name="e">Collection-change details.</param>
    void TagsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    /// <summary>Rebuilds the rendered Avalonia inlines from the HTML source.</summary>
    void Rebuild()
    {
        // _text is assigned only in the constructor body. A rebuild requested before that point is
        // skipped.
        if (_text is null) return;
        // Plain text becomes one unstyled run at size 13, matching the block's FontSize. Null
        // content renders as empty.
        var parts = IsHtml ? HtmlDescriptionService.ReadRuns(ContentText) : new List<DescriptionRun> { new(ContentText ?? "", false, false, false, 13) };
        // Highlights are located on the concatenated text of all runs, so their Start values are
        // positions in the whole description, not in a single run.
        var highlights = TagHighlightService.Find(string.Concat(parts.Select(r => r.Text)), Tags ?? Array.Empty<string>(), FocusKeyword);
        _text.Inlines!.Clear();
        bool markerPlaced = false;
        int offset = 0;
        foreach (var segment in parts)
        {
            // offset and end are in whole-text positions. Emit subtracts offset to index into
            // segment.Text.
            int end = offset + segment.Text.Length;
            // Break the run at character CharacterLimit (between two characters) so the length cut-off
            // is indicated inline on the text itself.
            void Emit(int from, int to, TagHighlight? highlight)
            {
                if (to <= from) return;
                var run = new Run(segment.Text.Substring(from - offset, to - from))
                {
                    FontWeight = segment.Bold || highlight is not null ? FontWeight.Bold : FontWeight.Normal,
                    FontStyle = segment.Italic ? FontStyle.Italic : FontStyle.Normal,
                    FontSize = segment.Size,
                    Foreground = Brushes.Black
                };
                if (segment.Underline) run.TextDecorations = TextDecorations.Underline;
                if (highlight is not null) run.Background = highlight.IsFocus ? FocusBrush : TagBrush;
                _text.Inlines!.Add(run);
            }
            void EmitMarked(int from, int to, TagHighlight? highlight = null)
            {
                if (to <= from) return;
                // The marker goes only where the limit falls strictly inside the piece being
                // emitted, and markerPlaced keeps it to a single marker. For example, with
                // CharacterLimit 160 and a piece spanning 150..170, the output is 150..160, then
                // the tick, then 160..170.
                if (!markerPlaced && CharacterLimit is int marker && from < marker && marker < to)
                {
                    // Both halves keep the same highlight, so splitting a highlighted word leaves
                    // its colour intact.
                    Emit(from, marker, highlight);
                    // A thin vertical strip placed inline between the two characters at the limit.
                    var tick = new Border { Width = 3, Height = 16, CornerRadius = new CornerRadius(1.5), Background = MarkerBrush, Margin = new Thickness(3, 0, 3, -4), VerticalAlignment = VerticalAlignment.Center };
                    // The limit is interpolated before Translate runs, so Translate receives the
                    // finished sentence with the number already in it.
                    ToolTip.SetTip(tick, EditorLocalization.Translate($"{CharacterLimit} caractères : Etsy et les moteurs de recherche tronquent souvent l'affichage après ce seuil. Placez vos mots-clés principaux avant cette marque."));
                    _text.Inlines!.Add(new InlineUIContainer(tick));
                    markerPlaced = true;
                    Emit(marker, to, highlight);
                    return;
                }
                Emit(from, to, highlight);
            }
            // This selects every highlight that overlaps the run, including ones that start before
            // it or continue past it.
            var segmentHighlights = highlights.Where(h => h.Start < end && h.Start + h.Length > offset).ToList();
            int pos = offset;
            foreach (var h in segmentHighlights)
            {
                // Clip the highlight to this run. For example, a highlight at 8..14 in a run
                // spanning 10..20 becomes 10..14, and the rest is emitted with the neighbouring
                // run.
                int hs = Math.Max(offset, h.Start), he = Math.Min(end, h.Start + h.Length);
                // Unhighlighted text between the previous position and this highlight.
                EmitMarked(pos, hs);
                EmitMarked(hs, he, h);
                pos = he;
            }
            // Trailing text after the last highlight, or the whole run when nothing overlaps it.
            EmitMarked(pos, end);
            offset = end;
        }
    }
}
