/*
 * Holds pending inventory changes, each a per-location delta beside the current available count,
 * grouped under one idempotency key.
 */
using System.Collections.Generic;

namespace MiroRix.Application.Shopify;

public record ShopifyInventoryAdjustmentDraft(string VariantId, string VariantTitle, string InventoryItemId, string LocationId, int CurrentAvailable, int Delta);
public record ShopifyInventoryAdjustmentBatch(string IdempotencyKey, List<ShopifyInventoryAdjustmentDraft> Changes);
