using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRix.Application.Shopify;

// Lectura y actualización del SEO de las colecciones.
// Adaptador en MiroRix.Infrastructure; sin contrato, todas las operaciones quedan rechazadas.
public interface IShopifyCollectionsGateway
{
    // Lee el título y campos SEO actuales de una colección.
    Task<ShopifyCollection?> ReadAsync(ShopifySession session, string collectionId, CancellationToken ct);

    // Escribe campos SEO en la colección. Devuelve los errores comunicables de userErrors.
    Task<IReadOnlyList<string>> UpdateSeoAsync(ShopifySession session, string collectionId, string? seoTitle, string? seoDescription, CancellationToken ct);
}

/// <summary>
/// Holds only the id and title, so the SEO values this gateway reads and writes are not carried in
/// this record.
/// </summary>
public record ShopifyCollection(string Id, string Title);
