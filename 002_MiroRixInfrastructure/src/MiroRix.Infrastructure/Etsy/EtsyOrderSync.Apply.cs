/*
 * Writes a batch of Etsy receipts for one shop as local orders, order lines and customers within a
 * single transaction. The shop is created inactive if it is missing. Each receipt upserts its
 * buyer, then its order unless the serialized receipt equals the stored JSON. A second pass links
 * customers and replaces order lines. The method finally recomputes every customer's order count
 * and, when asked, moves the sync cursor forward.
 */
namespace MiroRix.Infrastructure.Etsy;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Etsy;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Enums;

public sealed partial class EtsyOrderSync
{
    /// <summary>
    /// Enregistre les reçus (commande, lignes, client) d'une boutique dans une seule transaction.
    /// Le reçu complet est gardé en JSON pour l'écran Commandes ; un reçu identique au précédent
    /// ne compte pas comme actualisé. <paramref name="synchronizedThrough"/> avance le curseur « etsy_orders ».
    /// </summary>
    private async Task<EtsyOrderSyncResult> ApplyCoreAsync(
        EtsyShopData shopData,
        IReadOnlyList<EtsyOrderData> incoming,
        CancellationToken ct,
        DateTimeOffset? synchronizedThrough)
    {
        var now = DateTimeOffset.UtcNow;
        await using var db = _createDb();
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // The new shop is saved at once so that its Id can be used by the queries below.
        var shop = await db.Shops.FirstOrDefaultAsync(s => s.EtsyShopId == shopData.RemoteId, ct);
        if (shop is null)
        {
            // Commandes lues avant le catalogue : la boutique existe, la synchronisation du catalogue l'activera.
            shop = new Shop { EtsyShopId = shopData.RemoteId, ShopName = shopData.Name, Currency = shopData.Currency, IsActive = false };
            db.Shops.Add(shop);
            await db.SaveChangesAsync(ct);
        }

        // Only orders matching this batch are loaded. All of the shop's customers are loaded,
        // because TotalOrders is recomputed for each of them.
        var remoteIds = incoming.Select(r => r.RemoteId).ToList();
        var orders = (await db.Orders
                .Where(o => o.ShopId == shop.Id && o.RemoteId != null && remoteIds.Contains(o.RemoteId.Value))
                .ToListAsync(ct))
            .ToDictionary(o => o.RemoteId!.Value);
        var customers = (await db.Customers.Where(c => c.ShopId == shop.Id && c.RemoteId != null).ToListAsync(ct))
            .ToDictionary(c => c.RemoteId!.Value);
        // Maps an Etsy listing id to a local listing Id. An order line whose listing is unknown
        // locally gets a null ListingId.
        var listingIds = await db.Listings.Where(l => l.ShopId == shop.Id && l.RemoteId != null)
            .ToDictionaryAsync(l => l.RemoteId!.Value, l => l.Id, ct);

        int added = 0, updated = 0;
        var changed = new List<(Order Order, EtsyOrderData Receipt, bool IsNew)>();
        foreach (var receipt in incoming)
        {
            // The buyer is upserted before the unchanged-receipt check, so customer data is
            // refreshed even for skipped orders. A null BuyerName keeps the previous name.
            if (receipt.BuyerUserId is { } buyerId)
            {
                if (!customers.TryGetValue(buyerId, out var customer))
                    db.Customers.Add(customers[buyerId] = customer = new Customer { ShopId = shop.Id, RemoteId = buyerId });
                customer.DisplayName = receipt.BuyerName ?? customer.DisplayName;
                customer.SyncStatus = SyncStatus.Synced;
                customer.LastSyncedAt = now;
            }

            var json = JsonSerializer.Serialize(receipt);
            // Unchanged detection compares the whole serialized receipt. An identical receipt is
            // neither counted nor rewritten, and its lines stay as they are.
            var isNew = !orders.TryGetValue(receipt.RemoteId, out var order);
            if (isNew)
            {
                // The new order also goes into the dictionary, so the same receipt appearing twice
                // in the batch is handled as an update rather than a second insert.
                db.Orders.Add(orders[receipt.RemoteId] = order = new Order { ShopId = shop.Id, RemoteId = receipt.RemoteId });
                added++;
            }
            else if (order!.EtsyReceiptJson == json) continue;
            else updated++;

            order!.Status = receipt.Status;
            order.TotalAmount = receipt.TotalAmount;
            order.Currency = receipt.Currency;
            order.EtsyReceiptJson = json;
            order.ShippingAddress = receipt.ShippingAddress;
            order.BuyerMessage = receipt.BuyerMessage;
            order.GiftMessage = receipt.GiftMessage;
            order.SyncStatus = SyncStatus.Synced;
            order.RemoteUpdatedAt = receipt.UpdatedAt;
            order.LastSyncedAt = now;
            order.UpdatedAt = now;
            changed.Add((order, receipt, isNew));
        }
        // Saved so that new customers and orders have the Ids needed for CustomerId and
        // OrderItem.OrderId.
        await db.SaveChangesAsync(ct);

        foreach (var (order, receipt, isNew) in changed)
        {
            // The lookup cannot miss, because the first loop added every buyer to customers.
            if (receipt.BuyerUserId is { } buyerId) order.CustomerId = customers[buyerId].Id;
            // Lignes incomplètes : celles déjà enregistrées restent.
            if (!receipt.TransactionsComplete && !isNew) continue;
            db.OrderItems.RemoveRange(db.OrderItems.Where(i => i.OrderId == order.Id));
            db.OrderItems.AddRange(receipt.Items.Select(item => new OrderItem
            {
                OrderId = order.Id,
                ListingId = item.ListingId is { } listing && listingIds.TryGetValue(listing, out var id) ? id : null,
                Title = item.Title,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                VariationOptions = item.Options ?? string.Empty,
                Personalization = item.Personalization ?? string.Empty,
            }));
        }
        await db.SaveChangesAsync(ct);

        // Counted from the database after the save, so the count includes this batch. Customers
        // without orders get 0.
        var orderCounts = await db.Orders.Where(o => o.ShopId == shop.Id && o.CustomerId != null)
            .GroupBy(o => o.CustomerId!.Value)
            .Select(g => new { CustomerId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(c => c.CustomerId, c => c.Count, ct);
        foreach (var customer in customers.Values)
            customer.TotalOrders = orderCounts.GetValueOrDefault(customer.Id);

        // The cursor row, keyed by shop and ResourceType, moves only when the caller passes
        // synchronizedThrough.
        if (synchronizedThrough is { } through)
        {
            var state = await db.SyncStates.FirstOrDefaultAsync(s => s.ShopId == shop.Id && s.ResourceType == ResourceType, ct);
            if (state is null)
                db.SyncStates.Add(state = new SyncState { ShopId = shop.Id, ResourceType = ResourceType });
            state.LastIncrementalSyncAt = through;
            state.UpdatedAt = now;
        }
        await db.SaveChangesAsync(ct);
        // Nothing is committed before this point, so a failure anywhere above leaves the database
        // unchanged.
        await transaction.CommitAsync(ct);
        // The last figure counts every receipt received, skipped unchanged ones included.
        return new EtsyOrderSyncResult(added, updated, incoming.Count);
    }
}
