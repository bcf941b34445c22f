/*
 * Pulls Etsy receipts for the connected shop since the last recorded sync and hands them to
 * EtsyOrderSync. Each refresh reads two windows over the same range, created receipts and modified
 * receipts, merges them by remote id and applies the result. A semaphore allows one refresh at a
 * time. Each window is paged up to the reported total, and any inconsistency throws before the
 * store is touched.
 */
using MiroRix.Application.Etsy;

namespace MiroRix.Infrastructure.Etsy;

public sealed class EtsyOrderSynchronization : IDisposable
{
    private readonly IEtsyGateway gateway;
    private readonly IEtsySessionStore sessions;
    private readonly EtsyOrderSync store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EtsyOrderSynchronization(IEtsyGateway gateway, IEtsySessionStore sessions, EtsyOrderSync store)
    {
        this.gateway = gateway;
        this.sessions = sessions;
        this.store = store;
    }

    /// <summary>
    /// True while a refresh holds the gate; later callers of RefreshAsync wait rather than fail.
    /// </summary>
    public bool IsRefreshing => _gate.CurrentCount == 0;

    public async Task<EtsyOrderRefreshResult> RefreshAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = await sessions.LoadValidAsync(gateway, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Connectez d'abord un compte Etsy.");
            var shop = session.Shop
                ?? throw new InvalidOperationException("Aucune boutique Etsy sélectionnée.");
            // With no previous sync the window starts at 0, so the whole history is read.
            var from = (await store.LastSyncAsync(shop.RemoteId, ct).ConfigureAwait(false))?.ToUnixTimeSeconds() ?? 0;
            // Captured once, so both windows share the same upper bound and that same instant is
            // passed to the store.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // DistinctBy keeps the first copy, so a receipt found in both windows is taken from
            // the created-window read.
            var receipts = (await ReadWindowAsync(session, shop, from, now, false, ct).ConfigureAwait(false))
                .Concat(await ReadWindowAsync(session, shop, from, now, true, ct).ConfigureAwait(false))
                .DistinctBy(r => r.RemoteId).ToList();
            var result = await store.ApplyAsync(shop, receipts, ct, DateTimeOffset.FromUnixTimeSeconds(now)).ConfigureAwait(false);
            return new EtsyOrderRefreshResult(shop.RemoteId, result, DateTimeOffset.UtcNow);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<EtsyOrderData>> ReadWindowAsync(EtsySession session, EtsyShopData shop,
        long from, long until, bool modified, CancellationToken ct)
    {
        var receipts = new Dictionary<long, EtsyOrderData>();
        var offset = 0;
        int? expectedCount = null;
        do
        {
            ct.ThrowIfCancellationRequested();
            var page = modified
                ? await gateway.ModifiedReceiptsAsync(session, offset, from, until, ct).ConfigureAwait(false)
                : await gateway.ReceiptsAsync(session, offset, from, until, ct).ConfigureAwait(false);
            expectedCount ??= page.Count;
            // A negative total, or an empty page before the total is reached, means the listing
            // stopped early.
            if (page.Count < 0 || (page.Results.Count == 0 && offset < page.Count))
                throw new InvalidDataException("La récupération des commandes Etsy est incomplète. L’historique local est conservé.");
            // Every page must report the total seen on the first page; for example, 250 followed
            // by 251 aborts the run.
            if (page.Count != expectedCount.Value)
                throw new InvalidDataException("Les commandes Etsy ont changé pendant la récupération. Une nouvelle tentative sera effectuée.");
            foreach (var receipt in page.Results)
            {
                if (receipt.ShopId != shop.RemoteId)
                    throw new InvalidDataException("La commande ne correspond pas à la boutique connectée.");
                receipts[receipt.RemoteId] = receipt;
            }
            offset += page.Results.Count;
            // With a total of 250 and pages of 100, offset moves 0, 100, 200, 250 and then stops;
            // a total of 0 returns an empty list at once. The dictionary drops repeated ids, so
            // any duplicate makes the count differ from the total.
            if (offset >= page.Count)
            {
                if (receipts.Count != expectedCount.Value)
                    throw new InvalidDataException("La récupération des commandes Etsy contient des doublons ou des commandes manquantes.");
                return receipts.Values.ToList();
            }
        } while (offset < 100_000);
        throw new InvalidDataException("La récupération des commandes Etsy dépasse la limite de pagination.");
    }

    public void Dispose() => _gate.Dispose();
}
