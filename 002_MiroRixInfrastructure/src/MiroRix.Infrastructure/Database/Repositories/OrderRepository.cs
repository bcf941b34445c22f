/*
 * Reads a shop's orders and their line items without change tracking, including a batched lookup
 * that fetches items for many orders at once.
 */
using Microsoft.EntityFrameworkCore;
using MiroRix.Domain.Entities;
using MiroRix.Domain.Interfaces;

namespace MiroRix.Infrastructure.Database.Repositories;

public class OrderRepository : IOrderRepository
{
    private readonly DbContextSource _db;

    public OrderRepository(IDbContextFactory<AppDbContext> dbFactory) => _db = new(dbFactory);
    public OrderRepository(AppDbContext db) => _db = new(db);

    /// <summary>
    /// Orders are filtered in the database but sorted in memory after loading, newest first by
    /// RemoteUpdatedAt, falling back to UpdatedAt when it is null.
    /// </summary>
    public Task<List<Order>> GetOrdersAsync(int shopId) => _db.QueryAsync(async db =>
        (await db.Orders.AsNoTracking().Where(o => o.ShopId == shopId).ToListAsync())
            .OrderByDescending(o => o.RemoteUpdatedAt ?? o.UpdatedAt)
            .ToList());

    public Task<List<OrderItem>> GetItemsAsync(int orderId) => _db.QueryAsync(db =>
        db.OrderItems.AsNoTracking().Where(i => i.OrderId == orderId).ToListAsync());

    public Task<Dictionary<int, List<OrderItem>>> GetItemsByOrderIdsAsync(IReadOnlyCollection<int> orderIds) =>
        _db.QueryAsync(async db =>
        {
            // Clé présente même sans article pour que l'UI distingue « vide » d'« absent »
            var result = orderIds.Distinct().ToDictionary(id => id, _ => new List<OrderItem>());
            // Ids are deduplicated and then queried 500 at a time, so 1,200 ids make three queries
            // of 500, 500 and 200; an empty input runs no query and returns an empty dictionary.
            foreach (var batch in result.Keys.ToArray().Chunk(500))
            {
                var items = await db.OrderItems.AsNoTracking()
                    .Where(i => batch.Contains(i.OrderId)).ToListAsync();
                // Each returned item's OrderId is already a key, since the query only matches ids
                // from the current batch.
                foreach (var item in items)
                    result[item.OrderId].Add(item);
            }
            return result;
        });
}
