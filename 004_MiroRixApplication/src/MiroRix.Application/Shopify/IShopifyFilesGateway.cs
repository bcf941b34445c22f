using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MiroRix.Application.Shopify;

// Gestión del catálogo de archivos de la tienda y su asociación a productos.
public interface IShopifyFilesGateway
{
    Task<ShopifyStoreFilesPage> FilesAsync(ShopifySession session, string? cursor, CancellationToken ct);

    // Sube el archivo y devuelve el archivo creado en la tienda.
    async Task<ShopifyStoreFile?> UploadStoreFileWithResultAsync(ShopifySession session, string filePath, string mimeType, CancellationToken ct)
    {
        // La implementación predeterminada sube el archivo sin conocer el resultado y devuelve null.
        await UploadStoreFileAsync(session, filePath, mimeType, ct);
        // A null here does not mean the upload failed: any failure from UploadStoreFileAsync
        // propagates as an exception.
        return null;
    }

    /// <summary>
    /// Implementations that override only this method leave UploadStoreFileWithResultAsync
    /// returning null.
    /// </summary>
    Task UploadStoreFileAsync(ShopifySession session, string filePath, string mimeType, CancellationToken ct);

    Task UpdateFileAltAsync(ShopifySession session, string fileId, string alt, CancellationToken ct);

    Task AddFileToProductAsync(ShopifySession session, string fileId, string productId, CancellationToken ct);

    Task DeleteFilesAsync(ShopifySession session, IReadOnlyList<string> fileIds, CancellationToken ct);
}

public record ShopifyProductMediaMove(string MediaId, int NewPosition);
