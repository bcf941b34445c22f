using MiroRix.Domain.Social;

namespace MiroRix.Application.Social;

/// <summary>Image reference from a marketplace product.</summary>
public sealed record ProductImageRef(string Url, string? AltText = null, int? Width = null, int? Height = null);

/// <summary>Normalised product snapshot regardless of marketplace type.</summary>
public sealed record ProductSnapshot(
    string ShopKey,
    string ProductId,
    string Title,
    string? Description,
    decimal? Price,
    string? Currency,
    string PublicUrl,
    IReadOnlyList<ProductImageRef> Images,
    DateTimeOffset CapturedAt);

/// <summary>Filter/search query for the product browser.</summary>
public sealed record ProductQuery(
    string? Search = null,
    string? CollectionId = null,
    bool NeverPublishedOnly = false,
    int Skip = 0,
    int Take = 50);

/// <summary>Lightweight product list item for browser rows.</summary>
public sealed record ProductListItem(
    string ProductId,
    string Title,
    decimal? Price,
    string? Currency,
    string? PrimaryImageUrl,
    string? Status);

/// <summary>Paginated product page result.</summary>
public sealed record ProductPage(
    IReadOnlyList<ProductListItem> Items,
    int Total);
