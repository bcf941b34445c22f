using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRix.Application.Shopify;

// Lectura y actualización del contenido editable de productos y colecciones para el editor de texto.
// Trabaja siempre sobre el HTML ya saneado: lo que aquí se guarda sale, casi siempre, de Resultados.Apply
// por una confirmación explícita del usuario.
public interface IShopifyContentGateway
{
    /// <summary>
    /// The result is nullable, so callers must handle a resource/id pair that yields no detail.
    /// resource is a free string, and the accepted values are set by the implementation.
    /// </summary>
    Task<ShopifyContentDetail?> ReadAsync(ShopifySession session, string resource, string id, CancellationToken ct);

    /// <summary>
    /// The cursor is passed straight through. Which resource strings are accepted, and how pages
    /// are sized, is up to the implementation, not this contract.
    /// </summary>
    Task<ShopifyContentPage> ListAsync(ShopifySession session, string resource, string? cursor, CancellationToken ct);

    // Devuelve los errores comunicables de userErrors (vacíos si todo fue bien); la excepción queda para fallos de transporte.
    Task<IReadOnlyList<string>> UpdateAsync(ShopifySession session, string resource, string id, ShopifyContentDraft draft, CancellationToken ct);

    // Recuperación de un borrador local corrupto o incompatible.
    // La implementa solo el adaptador de producción; los dobles de prueba conservan el borrador.
    void DiscardDraft(string resource, string id)
    {
    }

    // Valor seguro previo al primer guardado confirmado: la lectura del blog no devuelve la URL pública del artículo y el handle de la tienda se reconstituye con /blogs/news/<handle>.
    string PreviousHandleOrigin => "/";
}

// Borrador local sin confirmar. Solo se escribe el HTML real: el de resumen es ayuda de lectura y no se guarda.
// Se conserva localmente ante cualquier fallo (red, mutación, expiración); jamás se envía solo por el retorno al escritorio.
// BaseUpdatedAt es la versión del recurso desde la que se editó, para detectar cambios ajenos antes de publicar.
public record ShopifyContentDraft(
    string Id, string Resource, string Title, string? Handle, string BodyHtml,
    string SummaryHtml, string SeoTitle, string SeoDescription, bool? IsPublished,
    string? BaseUpdatedAt, DateTimeOffset SavedAt, bool RedirectNewHandle = true,
    string[]? Tags = null);
