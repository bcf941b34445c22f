namespace MiroRix.Infrastructure.Etsy;

using Microsoft.EntityFrameworkCore;
using MiroRix.Application.Etsy;
using MiroRix.Infrastructure.Database;
using System.Threading;

/// <summary>What an order sync did.</summary>
public record EtsyOrderSyncResult(int Added, int Updated, int Total);

/// <summary>
/// Persistence for Etsy receipts, keyed by their Etsy ids.
/// </summary>
public sealed partial class EtsyOrderSync
{
    /// <summary>SyncState.ResourceType value for the resumable order backfill cursor.</summary>
    public const string ResourceType = "etsy_orders";

    private readonly Func<AppDbContext> _createDb;

    // Serializes whole apply passes within this process.
    private readonly SemaphoreSlim _applyGate = new(1, 1);

    public EtsyOrderSync(Func<AppDbContext> createDb)
    {
        _createDb = createDb;
    }

    /// <summary>The shop's most recent order sync — resumable from this point.</summary>
    public async Task<DateTimeOffset?> LastSyncAsync(long remoteShopId, CancellationToken ct = default)
    {
        // This context is disposed on return, so the factory must supply a new one per call.
        await using var db = _createDb();
        // Yields null when the shop has no order sync state yet, meaning a full sync rather than a
        // resume.
        return await db.SyncStates
            .Join(db.Shops, s => s.ShopId, shop => shop.Id, (state, shop) => new { state, shop })
            .Where(x => x.shop.EtsyShopId == remoteShopId && x.state.ResourceType == ResourceType)
            .Select(x => x.state.LastIncrementalSyncAt)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Applies incoming receipts for a shop. Only one apply pass runs at a time within this process.
    /// </summary>
    public async Task<EtsyOrderSyncResult> ApplyAsync(
        EtsyShopData shopData,
        IReadOnlyList<EtsyOrderData> incoming,
        CancellationToken ct = default,
        DateTimeOffset? synchronizedThrough = null)
    {
        // Waiting happens outside the try, so a pass cancelled while queued never releases a slot
        // it did not take.
        await _applyGate.WaitAsync(ct);
        try
        {
            return await ApplyCoreAsync(shopData, incoming, ct, synchronizedThrough);
        }
        finally
        {
            // Released in finally so a pass that throws or is cancelled does not block every later
            // pass.
            _applyGate.Release();
        }
    }
}
