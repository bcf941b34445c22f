/*
 * Lets only one copy of the app act as primary and forwards the arguments of later launches to it.
 * The constructor takes a session-local named mutex, and whichever process creates it becomes
 * primary. The primary calls StartServer to listen on a named pipe, reading one line per
 * connection and raising ActivationReceived. Other launches call TrySendToPrimary. Dispose stops
 * the listener and releases the mutex handle.
 */
using System.IO.Pipes;
using System.Text;

namespace MiroRix.Desktop.Services;

public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Local\MiroRixDesktop.SingleInstance";
    private const string PipeName = "MiroRixDesktop.Activation";

    private readonly Mutex _mutex;
    private CancellationTokenSource? _serverCts;

    /// Raised on a background thread when another launch sends an argument.
    public event Action<string>? ActivationReceived;

    public bool IsPrimaryInstance { get; }

    public SingleInstanceGuard()
    {
        // createdNew is false when another process already created the mutex, so this instance is
        // not primary.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        IsPrimaryInstance = createdNew;
    }

    public void StartServer()
    {
        if (!IsPrimaryInstance)
            return;

        _serverCts = new CancellationTokenSource();
        _ = RunServerAsync(_serverCts.Token);
    }

    private async Task RunServerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new single-instance pipe is made on each pass, so connections are served one
                // after another and each is disposed before the next.
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);

                using var reader = new StreamReader(server, Encoding.UTF8);
                var message = await reader.ReadLineAsync(ct);
                if (!string.IsNullOrEmpty(message))
                    ActivationReceived?.Invoke(message);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Keep the server alive across transient pipe errors.
            }
        }
    }

    public static bool TrySendToPrimary(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most one second for the primary, and a timeout or any other error makes the
            // method return false.
            client.Connect(timeout: 1000);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(message);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _serverCts?.Cancel();
        _mutex.Dispose();
    }
}
