namespace MiroRix.Application.Shopify;

/// <summary>
/// Maillage interne : contenu HTML traité (résumé, corps) d'un produit, d'une collection ou
/// d'un article de blog Shopify, avec ses identifiants et ses termes de recherche associés.
/// </summary>
/// <param name="Id">Identifiant Shopify de la ressource.</param>
/// <param name="Title">Titre humain de la ressource.</param>
/// <param name="EntityType">Type "product", "collection" ou "article".</param>
/// <param name="Handle">Identifiant URL du point d'ancrage du lien interne.</param>
/// <param name="DescriptionHtml">Description HTML ou résumé du contenu.</param>
/// <param name="RelationshipTerms">Liste de mots-clés associés au contenu.</param>
/// <param name="IsPublished">Statut de publication dans Shopify.</param>
public sealed record InternalLinkContent(
    string Id,
    string Title,
    string EntityType,
    string Handle,
    string? DescriptionHtml,
    IReadOnlyList<string> RelationshipTerms,
    bool IsPublished);
