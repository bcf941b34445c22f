namespace MiroRix.Application.Social;

/// <summary>Source de produits sociaux. Le boutiquier choisit une boutique et un produit
/// dans l'interface ; les implémentations déjà connectées exposent ici leurs données réelles.
/// Aucun identifiant de boutique ne doit être saisi manuellement pour un usage normal.</summary>
public interface IProductCatalogSource
{
    /// <summary>Identité opaque utilisée seulement pour les caches et le rattachement des
    /// comptes, jamais saisie par le boutiquier.</summary>
    string ShopKey { get; }

    /// <summary>
    /// ShopKey is an instance property, so each source instance serves a single shop, and both
    /// calls default to no cancellation.
    /// </summary>
    Task<ProductPage> SearchAsync(ProductQuery query, CancellationToken ct = default);
    Task<ProductSnapshot> GetAsync(string productId, CancellationToken ct = default);
}
