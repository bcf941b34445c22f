/*
 * Refreshes Etsy orders in the background. Start hooks a one-minute UI timer and runs a first
 * refresh immediately. Each refresh runs the shared synchronization off the UI thread, and only
 * when the stored session has a shop. Overlapping runs are skipped through _running and the
 * synchronization's own IsRefreshing flag. Outcomes are exposed as status properties with
 * StatusChanged, and OrdersChanged carries the shop id when orders were added or updated. Dispose
 * stops the timer and cancels pending work.
 */
using Avalonia.Threading;
using Serilog;
using MiroRix.Application.Etsy;
using MiroRix.Infrastructure.Etsy;
using System.Threading;

namespace MiroRix.Desktop.Services
{
    public sealed class EtsyOrderAutoRefresh : IDisposable
    {
        private EtsyOrderSynchronization _synchronization;
        private readonly IEtsySessionStore _sessions;
        private readonly DispatcherTimer _timer;
        private readonly CancellationTokenSource _stop;
        private bool _started;
        private bool _running;
        private bool _disposed;
        public EtsyOrderAutoRefresh(EtsyOrderSynchronization synchronization, IEtsySessionStore sessions)
        {
            _synchronization=synchronization;
            _sessions=sessions;
            _timer = new() { Interval = TimeSpan.FromMinutes(1) };
            _stop = new();
        }
        public event Action<long>? OrdersChanged; public event Action? StatusChanged;
        public string? LastErrorMessage{get;private set;} public int? LastStatusCode{get;private set;} public bool RequiresReconnect{get;private set;}
        public void SetResultFeedback(EtsyOrderRefreshResult? result){LastErrorMessage=result?.Warning;LastStatusCode=result?.WarningStatusCode;RequiresReconnect=false;StatusChanged?.Invoke();}
        /// <summary>
        /// Status 401 or 403 marks a needed reconnect. Gateway and data errors show their own
        /// message, while any other error shows a generic one.
        /// </summary>
        public void SetFailureFeedback(Exception error){LastStatusCode=(error as EtsyGatewayException)?.StatusCode;RequiresReconnect=LastStatusCode is 401 or 403;LastErrorMessage=error is EtsyGatewayException or InvalidDataException?error.Message:"La synchronisation Etsy des commandes a échoué. Réessayez depuis Commandes.";StatusChanged?.Invoke();}
        /// <summary>
        /// Repeated calls are ignored. The discarded first refresh catches its own errors.
        /// </summary>
        public void Start() { if(_started)return; _started=true; _timer.Tick+=OnTick; _timer.Start(); _=RefreshAsync(); }
        private async void OnTick(object? sender,EventArgs args) { await RefreshAsync(); }
        /// <summary>
        /// Cancellation after Dispose is swallowed. Other failures are logged and turned into
        /// failure feedback, leaving local order history untouched.
        /// </summary>
        private async Task RefreshAsync()
        { if(_running||_synchronization.IsRefreshing||_stop.IsCancellationRequested)return; _running=true; try{if(await _sessions.LoadAsync() is not {Shop:not null})return;var ct=_stop.Token;var result=await Task.Run(()=>_synchronization.RefreshAsync(ct),ct);if(!ct.IsCancellationRequested)SetResultFeedback(result);if(!ct.IsCancellationRequested&&result?.Changes is{}changes&&(changes.Added>0||changes.Updated>0))OrdersChanged?.Invoke(result.ShopId);}catch(OperationCanceledException) when(_stop.IsCancellationRequested){}catch(Exception error){Log.Warning(error,"Actualisation automatique des commandes Etsy indisponible ; historique local conservé");SetFailureFeedback(error);}finally{_running=false;} }
        public void Dispose() { if(_disposed)return; _disposed=true; _timer.Stop(); _timer.Tick-=OnTick; _stop.Cancel(); _stop.Dispose(); }
    }
}
