using System.IO.Pipes;

namespace WellaZa.Core;

/// <summary>
/// One running copy per data directory: a named mutex marks the first copy, and a named pipe lets
/// a later launch ask it to come forward. Both names carry <see cref="AppPaths.InstanceToken"/>.
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = "MeldaRel-" + AppPaths.InstanceToken;
    private static Mutex? _mutex;
    private static CancellationTokenSource? _listening;

    /// <summary>True when this process is the first copy; <paramref name="onAnotherLaunch"/> then
    /// runs (on a pool thread) for each later launch. False when another copy runs; it has been
    /// pinged.</summary>
    public static bool TryClaim(Action onAnotherLaunch)
    {
        Mutex mutex;
        bool createdNew;
        // A copy running elevated holds a mutex this process may not open: that is another copy too.
        try { mutex = new Mutex(false, @"Local\" + Name, out createdNew); }
        catch (UnauthorizedAccessException)
        {
            Ping();
            return false;
        }
        if (!createdNew)
        {
            mutex.Dispose();
            Ping();
            return false;
        }
        _mutex = mutex;
        _listening = new CancellationTokenSource();
        _ = ListenAsync(onAnotherLaunch, _listening.Token);
        return true;
    }

    /// <summary>Gives up the claim so another copy (an elevated relaunch) can take it.</summary>
    public static void Release()
    {
        _listening?.Cancel();
        _listening = null;
        _mutex?.Dispose();
        _mutex = null;
    }

    private static void Ping()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(2000);   // the connection itself is the ping
        }
        catch (Exception ex) { AppLog.Write("Could not reach the running copy: " + ex.Message); }
    }

    private static async Task ListenAsync(Action onAnotherLaunch, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                onAnotherLaunch();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                AppLog.WriteException("single-instance pipe", ex);
                await Task.Delay(1000, CancellationToken.None);
            }
        }
    }
}
