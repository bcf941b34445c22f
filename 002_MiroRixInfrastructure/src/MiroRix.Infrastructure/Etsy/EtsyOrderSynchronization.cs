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

    public bool IsRefreshing => _gate.CurrentCount == 0;

    public async Task<EtsyOrderRefreshResult> RefreshAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var session = await sessions.LoadAsync().ConfigureAwait(false)
                ?? throw new InvalidOperationException("Connectez d'abord un compte Etsy.");
            var shop = session.Shop
                ?? throw new InvalidOperationException("Aucune boutique Etsy sélectionnée.");
            if (!await gateway.IsReconnectionRequiredAsync(session, ct).ConfigureAwait(false)
                && DateTimeOffset.FromUnixTimeSeconds(session.AccessExpiresAt) <= DateTimeOffset.UtcNow.AddSeconds(60))
                session = await gateway.RefreshAsync(session, ct).ConfigureAwait(false);
            var from = session.OrdersSyncedUntil ?? (DateTimeOffset.UtcNow - EtsySupportRetention.Period)
                .ToUnixTimeSeconds();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sinceLastSuccessfulSync = session.OrdersSyncedAt is { } aged
                ? (DateTimeOffset.UtcNow - aged).TotalSeconds
                : double.MaxValue;
            if (session.OrdersSyncedUntil is not null && sinceLastSuccessfulSync > 15 * 24 * 60 * 60)
                throw new InvalidOperationException("La dernière synchronisation Etsy remonte à plus de 15 jours. Relancez manuellement la synchronisation pour rattraper les fenêtres par paliers.");
            var partition = EtsyOrderWindow.Plan(from, now, DateTimeOffset.UtcNow);
            var pageable = partition.Where(w => w.Pageable).ToArray();
            if (pageable.Length == 0)
                throw new InvalidOperationException("Aucune commande Etsy n’est disponible sur l’intervalle de la synchronisation.");
            var skippedFrom = pageable[0].From > from
                ? DateTimeOffset.FromUnixTimeSeconds(from)
                : (DateTimeOffset?)null;
            try
            {
                var created = new List<EtsyOrderData>();
                var modified = new List<EtsyOrderData>();
                long? createdAt = null;
                foreach (var window in pageable)
                {
                    created.AddRange(await ReadWindowAsync(session, shop, window.From, window.Until, false, ct).ConfigureAwait(false));
                    modified.AddRange(await ReadWindowAsync(session, shop, window.From, window.Until, true, ct).ConfigureAwait(false));
                    createdAt = window.Until;
                }
                if (createdAt is null)
                    throw new InvalidOperationException();
                var result = await store.ApplyAsync(new EtsyOrderSyncResult(session.StoreId, shop.RemoteId,
                    createdAt.Value, now, created, modified, [], Partial: false), ct).ConfigureAwait(false);
                if (skippedFrom is not null)
                    result = result with { PartialSince = skippedFrom };
                await sessions.SaveAsync(session with
                {
                    OrdersSyncedUntil = createdAt.Value,
                    OrdersSyncedAt = DateTimeOffset.UtcNow,
                    FeatureSynchronisationErrors = session.FeatureSynchronisationErrors
                        .Where(e => !e.StartsWith("versements/commandes:", StringComparison.Ordinal))
                        .ToArray()
                }).ConfigureAwait(false);
                return result;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                if (partition.Any(w => !w.Pageable))
                    await sessions.SaveAsync(session with
                    {
                        FeatureSynchronisationErrors = session.FeatureSynchronisationErrors
                            .Where(e => !e.StartsWith("versements/commandes:", StringComparison.Ordinal))
                            .Append("versements/commandes: " + error.Message)
                            .ToArray()
                    }).ConfigureAwait(false);
                throw;
            }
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
            if (page.Count < 0 || (page.Results.Count == 0 && offset < page.Count))
                throw new InvalidDataException("La récupération des commandes Etsy est incomplète. L’historique local est conservé.");
            if (page.Count != expectedCount.Value)
                throw new InvalidDataException("Les commandes Etsy ont changé pendant la récupération. Une nouvelle tentative sera effectuée.");
            foreach (var receipt in page.Results)
            {
                if (receipt.ShopId != shop.RemoteId)
                    throw new InvalidDataException("La commande ne correspond pas à la boutique connectée.");
                receipts[receipt.RemoteId] = receipt;
            }
            offset += page.Results.Count;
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
