/*
 * Synced order with status, total and currency, plus a nullable customer id, raw receipt JSON,
 * shipping address and buyer or gift messages.
 */
namespace MiroRix.Domain.Entities;

public class Order : SyncedEntity
{
    public int? CustomerId { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string? EtsyReceiptJson { get; set; }
    public string? ShippingAddress { get; set; }
    public string? BuyerMessage { get; set; }
    public string? GiftMessage { get; set; }
}
