/*
 * Scores a marketplace listing's title, tags, description and media against fixed weighted
 * criteria and returns a 0–100 score with a checklist, suggestions and display indicators.
 * Evaluate runs each criterion through a local Add helper that adds to shared earned and available
 * point counters. Criteria whose input is unknown go through Pending instead, so they neither earn
 * nor cost points. When no focus keyword is given, one is chosen from the tags before any check
 * that uses it. The final score is earned points as a percentage of available points.
 */
namespace MiroRix.Application.SEO;
using MiroRix.Application.Listings; using MiroRix.Application.Content; using System.Text.RegularExpressions;
public static class SeoScoringService
{
    /// <summary>
    /// Used only by the title repetition check, where these short words never count as repeats,
    /// whatever their case.
    /// </summary>
    static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase){"de","des","les","une","pour","avec","dans","sur","par","aux","the","and","for","with","et","en","à","au","un","du","le","la","d","l"};
    public const string AlgorithmVersion = "2026-11-v11-media";
    /// <summary>
    /// Tokens are runs of letters or digits that may be joined by an inner apostrophe or hyphen,
    /// lowercased invariantly, so "Porte-Clé d’Or" gives "porte-clé" and "d’or".
    /// </summary>
    static string[] Words(string text)=>Regex.Matches(text,@"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*").Select(m=>m.Value.ToLowerInvariant()).ToArray();
    /// <summary>
    /// Order and case do not matter: "bague argent" matches "Argent massif, bague fine" because
    /// both tokens appear anywhere in the text. A phrase with no tokens never matches.
    /// </summary>
    static bool HasWords(string text,string phrase) { var needle=Words(phrase); var haystack=Words(text).ToHashSet(StringComparer.OrdinalIgnoreCase); return needle.Length>0&&needle.All(haystack.Contains); }
    /// <summary>
    /// The first normalized tag whose words all appear in the title wins. Otherwise the first
    /// normalized tag is used. It returns null when normalization leaves no tags.
    /// </summary>
    public static string? ChooseDefaultFocus(string title,IEnumerable<string> tags){var normalized=TagNormalizer.NormalizeMany(tags); return normalized.FirstOrDefault(tag=>HasWords(title,tag))??normalized.FirstOrDefault();}
    /// <summary>
    /// Media arguments are optional: when media is null, only imageCount can score the photo total,
    /// and the other media criteria stay pending.
    /// </summary>
    public static SeoScoreResult Evaluate(string title,string description,IReadOnlyList<string> tags,string materials,string? focusKeyword=null,int? imageCount=null,ListingMediaAudit? media=null)
    {
        int earned=0,available=0;
        var checklist=new List<SeoChecklistItemResult>(); var suggestions=new List<SeoSuggestionResult>();
        var qualityIndicators=new List<QualityIndicator>();
        if(string.IsNullOrWhiteSpace(focusKeyword))focusKeyword=ChooseDefaultFocus(title,tags);
        // A criterion always adds its full weight to available. The earned part is partial when
        // given, else all or nothing on passed. A failed criterion adds its advice as a suggestion
        // even if partial points were earned.
        void Add(string category,string label,bool passed,int weight,string advice,string severity="warning",int? partial=null){var score=partial??(passed?weight:0);earned+=score;available+=weight;checklist.Add(new(label+$" ({score}/{weight} pts)",passed){Help=advice});if(!passed)suggestions.Add(new(category,advice,severity));}
        // Pending items are shown as unevaluated and do not touch either counter, so missing data
        // never lowers the percentage.
        void Pending(string label,string help)=>checklist.Add(new(label+" (à vérifier)",false){Help=help,IsEvaluated=false});
        var cleanTitle=title.Trim();
        var titleWords=Words(cleanTitle);
        var hasTitle=cleanTitle.Length>0;
        Add("titre","Titre renseigné",hasTitle,7,"Indiquez clairement le produit vendu et ses caractéristiques principales.","error");
        // Emptiness is judged on the trimmed title, but the 140-character limit is measured on the
        // title as passed in.
        Add("titre","Titre dans la limite de 140 caractères",hasTitle&&title.Length<=140,5,"Le titre doit être renseigné et ne pas dépasser 140 caractères.","error");
        Add("titre","Titre concis : 15 mots maximum",hasTitle&&titleWords.Length<=15,5,"Pour ce critère SEO Studio, gardez un titre de 15 mots maximum. Ce seuil de lisibilité ne bloque pas la publication.","warning");
        // Tokens are already lowercase, so "Mug" and "mug" group together. A title "Mug floral,
        // mug cadeau" yields one group, mug (2 fois), and fails this criterion.
        var duplicates=titleWords.Where(w=>w.Length>=3&&!StopWords.Contains(w)).GroupBy(w=>w).Where(g=>g.Count()>1).ToList();
        var duplicateText=string.Join(", ",duplicates.Select(g=>$"{g.Key} ({g.Count()} fois)"));
        Add("titre","Pas de répétition inutile : 1 occurrence maximum par mot",hasTitle&&duplicates.Count==0,5,duplicates.Count>0?$"Mots répétés dans votre titre : {duplicateText}. Gardez une seule occurrence de chacun de ces mots ou reformulez. Exemple : Mug floral, mug cadeau devient Mug floral personnalisé à offrir. Les majuscules ne changent pas le comptage ; les petits mots comme de, pour et avec sont ignorés.":"Une seule occurrence par mot significatif de 3 caractères ou plus. Dès la deuxième occurrence, ce critère perd ses 5 points. L’infobulle indique les mots répétés et leur nombre d’occurrences pour vous aider à les modifier. Les petits mots comme de, pour et avec sont ignorés.","warning");
        var titleTechnical=ListingQualityAnalysis.TitleTechnical(title);
        Add("titre","Titre : caractères et début lisibles",hasTitle&&titleTechnical.Ok,4,titleTechnical.Message,"warning");
        Add("titre","Titre sans majuscules excessives",hasTitle&&!ListingQualityAnalysis.ExcessiveUppercase(title),2,"Évitez un titre entièrement ou presque entièrement en majuscules. Gardez une casse naturelle, sauf les sigles et tailles utiles (PDF, LED, A4, XL). Il s’agit d’un conseil de lisibilité, pas d’une interdiction générale Etsy vérifiée.","warning");
        if(!string.IsNullOrWhiteSpace(focusKeyword))
        {
            // Passes only when PhraseIndex finds the focus keyword at position 0 of the trimmed
            // title.
            Add("titre","Mot-clé principal au début du titre",ListingQualityAnalysis.PhraseIndex(cleanTitle,focusKeyword)==0,2,$"Commencez si possible par « {focusKeyword} » pour que le produit soit visible immédiatement, notamment dans les 30 à 40 premiers caractères sur mobile. Ce seuil est un repère SEO Studio de lisibilité ; Etsy précise que la position d’une expression n’a pas d’effet direct sur son classement.","warning");
        }
        else Pending("Mot-clé principal au début du titre","Choisissez un tag principal pour vérifier son emplacement dans le titre. Aucun point retiré tant qu’aucun mot-clé principal ne peut être déterminé.");
        // Blank tags are dropped before normalizing. Tags that normalize to empty are dropped
        // after it, so neither counts toward the 13.
        var normalizedTags=tags.Where(t=>!string.IsNullOrWhiteSpace(t)).Select(TagNormalizer.Normalize).Where(t=>t.Length>0).ToList();
        // Distinct is case-insensitive, so tags that differ only by case count once.
        var uniqueNormalized=normalizedTags.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Partial points are two per distinct tag, capped at 13 tags: 10 tags earn 20/26. With 15
        // tags the earned points are 26/26, yet the count is not exactly 13, so the "max 13"
        // advice is still suggested.
        Add("tags",$"13 tags distincts utilisés : {uniqueNormalized.Count}/13",uniqueNormalized.Count==13,26,uniqueNormalized.Count>13?"Etsy accepte au maximum 13 tags. Gardez les expressions les plus pertinentes.":"Complétez jusqu'à 13 tags pertinents et distincts. Réutiliser un mot dans plusieurs expressions n'est pas un doublon de tag.","warning",Math.Min(13,uniqueNormalized.Count)*2);
        // A tag is invalid when it is longer than TagNormalizer.MaxLength or does not start and
        // end with a letter, mark or digit. Inside, spaces, apostrophes and hyphens are also
        // allowed.
        var invalidTags=normalizedTags.Where(t=>t.Length>TagNormalizer.MaxLength||!Regex.IsMatch(t,@"^[\p{L}\p{M}\p{N}](?:[\p{L}\p{M}\p{N} '’\-]*[\p{L}\p{M}\p{N}])?$",RegexOptions.CultureInvariant)).ToList();
        // Fails on zero tags, more than 13, any invalid tag, or any case-insensitive duplicate,
        // which shows as a count mismatch against the distinct list.
        Add("tags","Tags valides : longueur, caractères et absence de doublons",normalizedTags.Count>0&&normalizedTags.Count<=13&&invalidTags.Count==0&&normalizedTags.Count==uniqueNormalized.Count,9,"Utilisez au maximum 13 tags de 30 caractères chacun, sans doublons. Lettres, chiffres et espaces sont admis ; apostrophes et tirets à l'intérieur des mots.","error");
        if(uniqueNormalized.Count>0)
        {
            // A tag counts as short when it has fewer than two tokens. The info suggestion appears
            // only when every distinct tag is short, and it carries no points.
            bool shortOnly=uniqueNormalized.All(t=>Words(t).Length<2);
            if(shortOnly)suggestions.Add(new("tags","Essayez des expressions de plusieurs mots lorsqu'elles décrivent précisément votre produit. Leur pertinence et leur demande ne peuvent pas être déduites du CSV seul.","info"));
        }
        // Presence and keyword checks use the plain-text form, while hashtag and list detection
        // below read the raw description.
        var plainDescription=HtmlDescriptionService.ToPlainText(description);
        var hasDescription=plainDescription.Length>0;
        Add("description","Description renseignée (texte visible)",hasDescription,10,"Décrivez le produit, ses caractéristiques et les informations utiles à l'achat.","error");
        var descriptionHashtags=ListingQualityAnalysis.RawKeywordLists(description,uniqueNormalized);
        // Each detected keyword run is cut to 180 characters plus an ellipsis in the advice.
        Add("description","Description fluide, sans liste de tags ou hashtags bruts",hasDescription&&descriptionHashtags.Count==0,5,descriptionHashtags.Count>0?$"Suite de mots-clés détectée : « {string.Join(" ; ",descriptionHashtags.Select(t=>t.Length>180?t[..180]+"…":t))} ». Supprimez cette suite et intégrez les expressions utiles dans des phrases naturelles. Exemple à éviter : #cadeau #bijoux #argent en fin de texte. Ce contrôle est une détection locale de bourrage, pas une affirmation de rejet automatique par Etsy.":"Évitez les suites de tags ou de hashtags, même en bas de description (ex. #cadeau #bijoux #argent). Décrivez le produit avec des phrases fluides ; les listes à puces contenant des caractéristiques utiles restent recommandées.","warning");
        bool hasStructuredList=ListingQualityAnalysis.HasBulletList(description);
        // Any detected keyword list also fails the structure criterion, so one hashtag run costs
        // points here as well.
        Add("description","Description structurée avec une liste à puces ou numérotée",hasDescription&&hasStructuredList&&descriptionHashtags.Count==0,3,"Utilisez les outils de liste de l’éditeur pour présenter les caractéristiques, dimensions, matières ou instructions. Les vraies listes HTML et au moins deux lignes commençant par une puce ou un numéro sont reconnues. Une liste de mots-clés bruts ne remplace pas une description utile.","warning");
        var introduction=ListingQualityAnalysis.Introduction(title,description,uniqueNormalized,focusKeyword);
        string introAdvice="Priorité aux 150 premiers caractères visibles : intégrez naturellement 3 ou 4 expressions principales communes au titre et aux tags, dans les deux premières phrases. Ce seuil est un conseil SEO Studio, pas une règle officielle de classement Etsy. ";
        introAdvice+=$"Repérées : {(introduction.Found.Count==0?"aucune":string.Join(", ",introduction.Found))}. ";
        // At most the first four missing expressions are named.
        if(introduction.Missing.Count>0) introAdvice+=$"Expressions communes à intégrer si pertinentes : {string.Join(", ",introduction.Missing.Take(4))}. ";
        if(introduction.Eligible.Count<3) introAdvice+=$"Le titre et les tags ne partagent actuellement que {introduction.Eligible.Count} expression(s). Choisissez des expressions réellement pertinentes, sans allonger artificiellement le titre. ";
        // One point per expression found, up to 3, but none at all when keyword lists were
        // detected. Two found earns 2/3 and still adds the advice, because passing needs three.
        int introPartial=descriptionHashtags.Count==0?Math.Min(3,introduction.Found.Count):0;
        Add("description",$"Introduction : {introduction.Found.Count} expression(s), objectif 3 à 4 dans 150 caractères",introduction.Found.Count>=3&&descriptionHashtags.Count==0,3,introAdvice,"warning",introPartial);
        qualityIndicators.Add(new("Structure de la description",hasStructuredList?descriptionHashtags.Count==0?"Liste à puces ou numérotée détectée":"Liste détectée, mais mots-clés bruts à reformuler":"Liste à puces à ajouter","Le formatage est analysé sur le texte visible et les listes HTML. Une liste de hashtags ne valide pas la structure."));
        qualityIndicators.Add(new("Introduction · 150 caractères / 2 phrases",$"{introduction.Found.Count} expression(s) commune(s) · objectif 3–4",introAdvice));
        qualityIndicators.Add(new("Mot-clé principal dans l’introduction",string.IsNullOrWhiteSpace(focusKeyword)?"Choisir un mot-clé principal":introduction.FocusPresent?"Présent":"Absent de la zone d’introduction","Présence de l’expression entière, sans tenir compte des majuscules, dans la zone limitée à 150 caractères visibles et aux deux premières phrases."));
        // Skipped entirely, with no pending item, when there are no tags and no focus keyword.
        if(uniqueNormalized.Count>0||!string.IsNullOrWhiteSpace(focusKeyword))
        {
            // With a focus keyword, it must be among the distinct tags after normalization and
            // have all its words in both the title and the plain description. Without one, any
            // single tag meeting both word checks is enough.
            bool coherent=!string.IsNullOrWhiteSpace(focusKeyword)?uniqueNormalized.Contains(TagNormalizer.Normalize(focusKeyword),StringComparer.OrdinalIgnoreCase)&&HasWords(cleanTitle,focusKeyword)&&HasWords(plainDescription,focusKeyword):uniqueNormalized.Any(tag=>HasWords(cleanTitle,tag)&&HasWords(plainDescription,tag));
            Add("description","Cohérence titre, tag et description",coherent,4,"Vérifiez qu'un mot-clé pertinent décrit le produit dans le titre, les tags et la description. Tous les tags n'ont pas à figurer dans la description.","warning");
        }
        var photos=media?.Photos;
        // An audited photo list takes precedence over the imageCount argument. If both are
        // missing, the total is unknown and the criterion is pending.
        var photoTotal=photos?.Count??imageCount;
        if(photoTotal is not null)
        {
            // Passing and partial points come from ListingMediaPolicy, so the 10-point curve below
            // full score is defined there.
            Add("photos",$"Photos : {photoTotal}/20 (plein score dès 5)",photoTotal>=ListingMediaPolicy.PhotosForFullPoints,10,"5 à 7 vues utiles suffisent : plein score de quantité dès 5 photos. Etsy accepte jusqu’à 20 photos, sans obligation de remplir tous les emplacements.","warning",ListingMediaPolicy.PhotoPoints(photoTotal.Value,10));
        }
        else Pending("Nombre de photos (maximum 20)","Inventaire photo indisponible. À vérifier après connexion ; aucun point retiré.");
        // The media indicators are inserted at positions 0 to 4, so they come before the three
        // description indicators added earlier.
        qualityIndicators.Insert(0,new("Photos · objectif 5 à 7",photoTotal is null?"À vérifier après connexion":photoTotal+"/20"+(photos is null?" importées · inventaire à confirmer":" sur Etsy"),"5 à 7 vues utiles suffisent : plein score de quantité dès 5 photos. Etsy accepte jusqu’à 20 photos, sans obligation de remplir tous les emplacements."));
        // Photos with a missing or non-positive dimension are excluded. A null size fails both
        // comparisons, so unknown sizes never count as low resolution.
        var photosWithSize=photos?.Where(p=>p.Width>0&&p.Height>0).ToList()??[];
        int photosFullyAdapted=photosWithSize.Count(p=>p.Width>=2000&&p.Height>=2000);
        if(photosWithSize.Count>0)
        {
            // Points scale with the share of known-size photos at 2000 px or more on both sides.
            // Three of four gives 3.75, rounded to 4. One of two gives 2.5, rounded away from zero
            // to 3.
            Add("photos",$"Résolution photo : {photosFullyAdapted}/{photosWithSize.Count} ≥ 2000 × 2000 px",photosFullyAdapted==photosWithSize.Count,5,"Visez au moins 2000 pixels de largeur et de hauteur. Seules les dimensions connues sont évaluées. La netteté, l’éclairage et la fidélité au produit nécessitent un contrôle visuel distinct.","warning",(int)Math.Round(5.0*photosFullyAdapted/photosWithSize.Count,MidpointRounding.AwayFromZero));
        }
        else Pending("Qualité photo : résolution","Dimensions indisponibles : à vérifier après connexion. L’URL seule ne permet pas de noter la résolution, la netteté ou l’éclairage.");
        qualityIndicators.Insert(1,new("Qualité photo · résolution",photosWithSize.Count==0?"À vérifier après connexion":$"{photosFullyAdapted}/{photosWithSize.Count} résolutions adaptées · {(photos?.Count??0)-photosWithSize.Count} inconnue(s)","2000 × 2000 px minimum recommandé. Netteté et éclairage : contrôle visuel nécessaire ; aucune note visuelle inventée."));
        // A null alt text means the field was not fetched and is excluded. An empty or whitespace
        // alt text is confirmed absent and counts against the score.
        var photosWithAlt=photos?.Where(p=>p.AltText is not null).ToList()??[];
        int photosWithUsefulAlt=photosWithAlt.Count(p=>!string.IsNullOrWhiteSpace(p.AltText));
        if(photosWithAlt.Count>0)
        {
            // Two useful alts out of three known gives 3.33, so 3 of 5 points.
            Add("photos",$"Textes alternatifs présents : {photosWithUsefulAlt}/{photosWithAlt.Count}",photosWithUsefulAlt==photosWithAlt.Count,5,"Renseignez un texte alternatif descriptif pour chaque photo. La présence est contrôlée, pas sa pertinence sémantique. Les champs non récupérés sont exclus.","warning",(int)Math.Round(5.0*photosWithUsefulAlt/photosWithAlt.Count,MidpointRounding.AwayFromZero));
        }
        else Pending("Textes alternatifs des photos","Champ alt_text non récupéré : à vérifier après connexion. Inconnu ne signifie pas absent.");
        qualityIndicators.Insert(2,new("Textes alternatifs",photosWithAlt.Count==0?"À vérifier après connexion":$"{photosWithUsefulAlt}/{photosWithAlt.Count} présents · {(photos?.Count??0)-photosWithAlt.Count} inconnu(s)","Un texte vide confirmé est absent. Un champ non récupéré reste inconnu et ne pénalise pas le score."));
        var videos=media?.Videos;
        // An empty video list scores 0/5 here, while a null list leaves presence pending.
        if(videos is not null) Add("vidéos",$"Présence vidéo : {videos.Count}",videos.Count>0,5,"Une vidéo suffit pour obtenir tous les points de présence vidéo. Etsy accepte jusqu’à 2 vidéos ; la seconde est facultative. La pertinence réelle nécessite un visionnage.","warning");
        else Pending("Présence d’une vidéo","Inventaire vidéo indisponible : à vérifier après connexion ; aucun point retiré.");
        qualityIndicators.Insert(3,new("Vidéo",videos is null?"À vérifier après connexion":videos.Count==0?"Aucune vidéo sur Etsy":$"{videos.Count} vidéo(s) présente(s)","La présence d’une vidéo ne peut pas être déduite de l’export CSV des annonces."));
        var videosWithSize=videos?.Where(v=>v.Width>0&&v.Height>0).ToList()??[];
        // The size filter above guarantees both dimensions are set before the null-forgiving
        // access. HD means the shorter side is at least 1080 px, so portrait 1080 × 1920
        // qualifies.
        int videosHd=videosWithSize.Count(v=>Math.Min(v.Width!.Value,v.Height!.Value)>=1080);
        if(videosWithSize.Count>0)
        {
            Add("vidéos",$"Qualité vidéo : {videosHd}/{videosWithSize.Count} en 1080p ou plus",videosHd==videosWithSize.Count,5,"Objectif technique SEO Studio : petit côté d’au moins 1080 pixels. La stabilité, la lumière, le cadrage, la durée et le format doivent être vérifiés séparément si leurs données ne sont pas disponibles.","warning",(int)Math.Round(5.0*videosHd/videosWithSize.Count,MidpointRounding.AwayFromZero));
        }
        else Pending("Qualité vidéo : résolution",videos is not null&&videos.Count==0?"Aucune vidéo à évaluer : ce critère est exclu, seule la présence vidéo est notée.":"Dimensions vidéo indisponibles : à vérifier après connexion ; aucun point retiré.");
        qualityIndicators.Insert(4,new("Qualité vidéo · résolution",videosWithSize.Count==0?videos?.Count==0?"Sans vidéo · non évaluée":"À vérifier après connexion":$"{videosHd}/{videosWithSize.Count} en 1080p ou plus","Ce contrôle porte sur la résolution connue. Aucune qualité visuelle ou durée n’est déduite d’une URL."));
        // This info item appears only when every evaluated criterion passed and no tag-style hint
        // was added.
        if(suggestions.Count==0)suggestions.Add(new("general","Aucun problème détecté sur les critères locaux évalués. Ce résultat ne prédit ni le classement ni les ventes sur Etsy.","info"));
        // The percentage rounds half away from zero and is clamped to 0–100: 80 earned of 97
        // available gives 82.47, so 82. With zero available points the score is 0 rather than a
        // division by zero.
        return new(available==0?0:Math.Clamp((int)Math.Round(earned*100.0/available,MidpointRounding.AwayFromZero),0,100),suggestions,checklist){EarnedPoints=earned,AvailablePoints=available,Indicators=qualityIndicators};
    }
}
