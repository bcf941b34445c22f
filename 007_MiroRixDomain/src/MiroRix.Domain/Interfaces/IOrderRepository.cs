using MiroRix.Domain.Entities;

namespace MiroRix.Domain.Interfaces;

/// <summary>
/// Orders are listed per shop, while line items are fetched by order id, either singly or in a
/// batch.
/// </summary>
public interface IOrderRepository
{
    /// <summary>List the connected shop's orders, newest first.</summary>
    Task<List<Order>> GetOrdersAsync(int shopId);
    Task<List<OrderItem>> GetItemsAsync(int orderId);

    /// <summary>
    /// Load line items for many orders in a single query, keyed by order id — batch
    /// version of <see cref="GetItemsAsync"/> for list screens, which otherwise issue one
    /// query per order row (classic N+1).
    /// </summary>
    Task<Dictionary<int, List<OrderItem>>> GetItemsByOrderIdsAsync(IReadOnlyCollection<int> orderIds);
}
