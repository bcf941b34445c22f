using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRix.Application.Shopify;

// Lectura del catálogo de colecciones para la vista de listado.
// Adaptador en MiroRix.Infrastructure; sin contrato, se rechaza con NotSupportedException.
public interface IShopifyCollectionCatalog
{
    // Devuelve una página de colecciones; el tamaño de página es fijo en la implementación.
    Task<ShopifyCollectionsPage> ListCollectionsAsync(ShopifySession session, string? cursor, CancellationToken ct);
}

public record ShopifyCollectionSummary(
    string Id,
    string Title,
    string Handle,
    int ProductsCount,
    bool IsSmart,
    string? ImageUrl = null,
    string DescriptionHtml = "",
    string? SeoTitle = null,
    string? SeoDescription = null);

/// <summary>
/// EndCursor is what the next ListCollectionsAsync call takes as cursor. It only leads anywhere
/// when HasNextPage is true.
/// </summary>
public record ShopifyCollectionsPage(
    List<ShopifyCollectionSummary> Collections,
    bool HasNextPage,
    string? EndCursor);
