using MiroRix.Application.Scoring;
using MiroRix.Application.SEO;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;
using MiroRix.Domain.Scoring;

namespace MiroRix.Application.Listings;

/// <summary>
/// Edition et restauration d'une fiche annonce : valide les tags (longueur
/// maximum), sauvegarde via <see cref="IListingRepository"/>, puis
/// recalcule scores et alertes via le repository.
/// </summary>
public class ListingEditService
{
    private readonly IListingRepository _listingRepository;
    private readonly IAppSettingRepository? _settings;

    /// <summary>
    /// When settings is null, no focus keyword is looked up and the media audit is loaded with null
    /// settings.
    /// </summary>
    public ListingEditService(IListingRepository listingRepository, IAppSettingRepository? settings = null)
    {
        _listingRepository = listingRepository;
        _settings = settings;
    }

    /// <summary>
    /// Sauvegarde les corrections d'une fiche et recalcule SES SCORES
    /// (score SEO synthetique + score qualite fiche) ainsi que ses alertes,
    /// dans un seul enregistrement d'audit. Le mot-cle principal est lu dans les
    /// settings s'il n'est pas fourni. Valide la contrainte
    /// metier des tags (30 caracteres max chacun apres normalisation).
    /// </summary>
    public async Task<ListingAuditResult> SaveAsync(int listingId, ListingUpdateInput input, string changeSource = "manuel", string? focusKeyword = null)
    {
        // The check runs before any write and measures each tag after normalization. If one tag is
        // too long, it throws and nothing is saved.
        if (input.Tags.Any(t => TagNormalizer.Normalize(t).Length > TagNormalizer.MaxLength))
            throw new ArgumentException(
                $"Chaque tag doit contenir au maximum {TagNormalizer.MaxLength} caractères, espaces compris.",
                nameof(input));

        await _listingRepository.UpdateAsync(listingId, input, changeSource);
        // Rescoring runs after the update so that the scores reflect the saved state.
        return await RescoreAsync(listingId, focusKeyword);
    }

    /// <summary>
    /// Recalcule scores et alertes d'une fiche a partir de son etat base actuel
    /// (titre + description + tags) et son mot-cle, lu dans les settings s'il
    /// n'est pas fourni. Enregistre la synthese de scores +
    /// alertes dans un seul audit ; retourne le detail d'evaluation pour affichage.
    /// </summary>
    public async Task<ListingAuditResult> RescoreAsync(int listingId, string? focusKeyword = null)
    {
        var listing = await _listingRepository.GetByIdAsync(listingId)
            ?? throw new InvalidOperationException($"Listing {listingId} introuvable");
        var tags = (await _listingRepository.GetTagsAsync(listingId)).Select(t => t.Value).ToList();
        var images = await _listingRepository.GetImagesAsync(listingId);
        // An explicit keyword wins over the stored one. Otherwise the keyword is read from
        // "listing:{id}:focus", and it stays null when there are no settings.
        focusKeyword ??= _settings is null ? null : await _settings.GetAsync($"listing:{listingId}:focus");
        var media = await ListingMediaAuditService.LoadAsync(_settings, listingId);

        var seo = EtsySeoScoringService.Evaluate(listing.Title, listing.Description, tags, focusKeyword);
        var quality = ListingQualityScoringService.Evaluate(images.Count, media);

        // Only rules that apply, can be evaluated and did not pass become alerts. Blocking maps to
        // "error", and every other failing status maps to "warning".
        var alerts = seo.Rules.Concat(quality.Rules)
            .Where(r => r.Applicable && r.Evaluable && r.Status is not RuleStatus.Pass and not RuleStatus.NotApplicable)
            .Select(r => (r.RuleId, r.Advice, r.Status is RuleStatus.Blocking ? "error" : "warning"))
            .ToList();

        // A null SEO score is stored as 0.
        await _listingRepository.SaveSeoAuditAsync(listingId, seo.Score ?? 0, quality.Score, seo.Coverage, quality.Coverage, alerts);
        return new ListingAuditResult(seo, quality);
    }

    /// <summary>
    /// Restaure une valeur ancienne dans un champ de la fiche via la piste de
    /// modification existante (source « restauration-historique »). Champs et
    /// format supportés extensibles : un nouveau champ = un parsing ici.
    /// </summary>
    public async Task RestoreFieldAsync(int listingId, string fieldName, string? valueToRestore)
    {
        var listing = await _listingRepository.GetByIdAsync(listingId)
            ?? throw new InvalidOperationException($"Listing {listingId} introuvable");
        var tags = (await _listingRepository.GetTagsAsync(listingId)).Select(t => t.Value).ToList();

        // Each case rebuilds the full input from the current values and replaces one field. A null
        // title keeps the current title, while null for Description or Référence is passed
        // through. An unparseable price or stock keeps the current value.
        ListingUpdateInput update = fieldName switch
        {
            "Titre" => new ListingUpdateInput(valueToRestore ?? listing.Title, listing.Description,
                listing.Price, listing.Quantity, tags, listing.ExternalReference),
            "Description" => new ListingUpdateInput(listing.Title, valueToRestore,
                listing.Price, listing.Quantity, tags, listing.ExternalReference),
            "Prix" => new ListingUpdateInput(listing.Title, listing.Description,
                HistoricalPrice.TryParse(valueToRestore, out var p) ? p : listing.Price, listing.Quantity, tags, listing.ExternalReference),
            "Stock" => new ListingUpdateInput(listing.Title, listing.Description,
                listing.Price, int.TryParse(valueToRestore, out var q) ? q : listing.Quantity, tags, listing.ExternalReference),
            "Tags" => new ListingUpdateInput(listing.Title, listing.Description, listing.Price, listing.Quantity,
                (valueToRestore ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                listing.ExternalReference),
            "Référence" => new ListingUpdateInput(listing.Title, listing.Description, listing.Price, listing.Quantity,
                tags, valueToRestore),
            "Matériaux" => new ListingUpdateInput(listing.Title, listing.Description, listing.Price, listing.Quantity,
                tags, listing.ExternalReference, valueToRestore ?? ""),
            _ => throw new NotSupportedException($"Restauration non supportée pour le champ '{fieldName}'")
        };

        // Going through SaveAsync applies the tag length check and the rescoring. A restored tag
        // list containing an over-long tag throws.
        await SaveAsync(listingId, update, "restauration-historique");
    }
}
