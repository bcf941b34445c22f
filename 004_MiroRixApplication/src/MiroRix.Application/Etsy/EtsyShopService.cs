/*
 * Declares immutable records for shop sections, sync outcome tallies and order line items.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MiroRix.Application.Etsy;

public record EtsyShopSection(long RemoteId, string Title);

public record EtsySyncResult(int Added, int Updated, int Preserved, int Conflicts, int Total);

/// <summary>
/// ListingId may be null, and Options and Personalization default to empty strings when callers
/// omit them.
/// </summary>
public record EtsyOrderItemData(long? ListingId, string Title, int Quantity, decimal UnitPrice, string Options = "", string Personalization = "");
