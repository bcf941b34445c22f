/*
 * Runs text checks on a product listing: which title tags reappear in the description's opening,
 * whether it has a bullet list, which passages are bare keyword dumps, and whether the title has
 * too many symbols, hidden characters or capitals. Descriptions are turned into plain text and
 * tags are normalized before matching. Tag lookups all go through MatchPhrase, and every regex has
 * a 200 ms timeout.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using MiroRix.Application.Content;

namespace MiroRix.Application.SEO;

public record IntroductionAnalysis(string Text,List<string>Eligible,List<string>Found,List<string>Missing,bool FocusPresent);

public static class ListingQualityAnalysis
{
    /// <summary>
    /// Joins the normalized phrase's words with \s+ and adds lookarounds that reject letter, digit
    /// or underscore neighbours, so "gold ring" matches "Gold  ring" but not "golden ring". An
    /// empty phrase gives the unsuccessful Match.Empty.
    /// </summary>
    static Match MatchPhrase(string text,string phrase)
    {
        var words=MiroRix.Application.Listings.TagNormalizer.Normalize(phrase).Split(' ',StringSplitOptions.RemoveEmptyEntries);
        if(words.Length==0) return Match.Empty;
        var pattern=@"(?<![\p{L}\p{N}_])"+string.Join(@"\s+",words.Select(Regex.Escape))+@"(?![\p{L}\p{N}_])";
        return Regex.Match(text,pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200));
    }
    public static int PhraseIndex(string text,string phrase)
    {
        var m=MatchPhrase(text,phrase);
        return m.Success?m.Index:-1;
    }
    static bool Inside(string text,string phrase,int end)
    {
        var m=MatchPhrase(text,phrase);
        return m.Success&&m.Index+m.Length<=end;
    }

    public static IntroductionAnalysis Introduction(string title,string description,IEnumerable<string>tags,string focus)
    {
        var plainText=HtmlDescriptionService.ToPlainText(description);
        var introLength=Math.Min(150,plainText.Length);
        var sentenceEnds=Regex.Matches(plainText,@"[.!?](?=\s|$)",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200));
        // The intro is the first 150 characters, cut to end just after the second sentence
        // terminator: in "Hi. Ok. More" the second '.' is at index 6, so the intro is "Hi. Ok.".
        if(sentenceEnds.Count>=2)introLength=Math.Min(introLength,sentenceEnds[1].Index+sentenceEnds[1].Length);
        var intro=plainText[..introLength];
        // Eligible tags are those found in the title, with the focus tag first and the rest in
        // order of their position in the title.
        var eligible=MiroRix.Application.Listings.TagNormalizer.NormalizeMany(tags).Where(t=>PhraseIndex(title,t)>=0)
            .OrderByDescending(t=>t.Equals(focus,StringComparison.OrdinalIgnoreCase)).ThenBy(t=>PhraseIndex(title,t)).ToList();
        bool[]used=new bool[introLength];var found=new List<string>();
        // Longer tags claim character spans first, and a tag whose first match overlaps a claimed
        // span is skipped, so "ring" is not counted again inside an already found "gold ring".
        foreach(var tag in eligible.OrderByDescending(t=>t.Length)){var phrase=MatchPhrase(plainText,tag);if(!phrase.Success||phrase.Index+phrase.Length>introLength)continue;if(used.Skip(phrase.Index).Take(phrase.Length).Any(x=>x))continue;found.Add(tag);Array.Fill(used,true,phrase.Index,phrase.Length);}
        return new(intro,eligible,found,eligible.Except(found,StringComparer.OrdinalIgnoreCase).ToList(),!string.IsNullOrWhiteSpace(focus)&&Inside(plainText,focus,introLength));
    }

    public static bool HasBulletList(string description)
    {
        var cleaned=HtmlDescriptionService.Sanitize(description??"",false);
        // A list item with text is enough; otherwise at least two plain-text lines must start with
        // a bullet glyph, dash, asterisk, or a number followed by '.' or ')'.
        if(new HtmlParser().ParseDocument(cleaned).QuerySelectorAll("ul > li, ol > li").Any(e=>!string.IsNullOrWhiteSpace(e.TextContent))) return true;
        var lines=Regex.Matches(HtmlDescriptionService.ToPlainText(cleaned),@"(?m)^\s*(?:[•●▪◦\-*–]|\d+[.)])\s+\S",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200));
        return lines.Count>=2;
    }

    /// <summary>
    /// Collects keyword dumps: runs of three or more hashtags, lines whose comma, semicolon or pipe
    /// parts are mostly tags, three or more consecutive tag-only lines, and comma-heavy text with
    /// no sentence punctuation or line break.
    /// </summary>
    public static List<string> RawKeywordLists(string description,IEnumerable<string>tags)
    {
        var plainText=HtmlDescriptionService.ToPlainText(description);
        var result=new List<string>();
        foreach(Match m in Regex.Matches(plainText,@"(?:#[\p{L}\p{N}_-]+[^\S\r\n]*){3,}",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200)))result.Add(m.Value.Trim());
        var normalized=MiroRix.Application.Listings.TagNormalizer.NormalizeMany(tags).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lines=plainText.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        foreach(var line in lines)
        {
            var parts=line.Split(new[]{',',';','|'},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(p=>MiroRix.Application.Listings.TagNormalizer.Normalize(p.Trim().TrimEnd('.','!'))).ToList();
            // At least three parts are needed, and five parts need Math.Ceiling(4.0) = 4 tag
            // matches.
            if(parts.Count>=3&&parts.Count(p=>normalized.Contains(p))>=Math.Ceiling(parts.Count*.8))result.Add(line);
        }
        var buffer=new List<string>();
        // The appended empty line matches no tag, so a run reaching the last line is still
        // flushed.
        foreach(var line in lines.Append(""))
        {
            var stripped=Regex.Replace(line,@"^\s*(?:[•●▪◦\-*–]|\d+[.)])\s*","",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200));
            if(normalized.Contains(MiroRix.Application.Listings.TagNormalizer.Normalize(stripped))) buffer.Add(line); else {if(buffer.Count>=3)result.Add(string.Join(" / ",buffer));buffer.Clear();}
        }
        if(plainText.Count(c=>c==',')>=3&&!Regex.IsMatch(plainText,@"[.!?\n]"))result.Add(plainText);
        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static (bool Ok,string Message) TitleTechnical(string title)
    {
        var trimmed=title.Trim();
        // Counts runes other than letters, digits, whitespace, combining marks and the listed
        // separators, so "Ring ★ ♥ ✨ ☆" has 4 and fails.
        int symbols=trimmed.EnumerateRunes().Count(r=>!Rune.IsLetterOrDigit(r)&&!Rune.IsWhiteSpace(r)&&Rune.GetUnicodeCategory(r) is not UnicodeCategory.NonSpacingMark and not UnicodeCategory.SpacingCombiningMark&&!",.-–—|:;!?()[]{}'’\"/\\".Contains(r.ToString(),StringComparison.Ordinal));
        bool badStart=trimmed.Length==0||!char.IsLetterOrDigit(trimmed[0]);
        bool hidden=trimmed.Any(c=>char.IsControl(c)||char.GetUnicodeCategory(c)==UnicodeCategory.Format);
        var reasons=new List<string>();
        if(badStart)reasons.Add("Commencez par une lettre ou un chiffre, puis indiquez le produit.");
        if(symbols>3)reasons.Add($"{symbols} symboles spéciaux détectés : gardez-en au maximum 3 selon le conseil de rédaction SEO Studio. Les virgules, tirets et barres | sont admis comme séparateurs.");
        if(hidden)reasons.Add("Retirez les retours à la ligne et caractères invisibles du titre.");
        return(!badStart&&symbols<=3&&!hidden,reasons.Count==0?"Lettres, chiffres, espaces et ponctuation standard sont admis. Commencez par une lettre ou un chiffre. SEO Studio conseille au maximum 3 symboles spéciaux au total ; ce seuil est une règle interne de lisibilité, pas une limite Etsy universelle vérifiée.":string.Join(" ",reasons));
    }

    public static bool ExcessiveUppercase(string title)
    {
        // Listed acronyms are removed first; then at least 6 letters with 80 percent or more
        // uppercase is excessive, so "HANDMADE ring" (8 of 12) passes.
        var letters=Regex.Replace(title,@"\b(?:PDF|DIY|USB|LED|GPS|XXL|XL|A[0-9])\b","",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(200)).Where(char.IsLetter).ToArray();
        return letters.Length>=6&&letters.Count(char.IsUpper)/(double)letters.Length>=.8;
    }
}
