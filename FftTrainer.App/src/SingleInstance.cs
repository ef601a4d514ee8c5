/*
 * Keeps one copy of the app per user session. The first process takes a session-local named mutex
 * and serves a named pipe. Later processes fail to get the mutex, send a one-byte request over the
 * pipe, and stop once the owner echoes that byte back. Call EnterOrActivate first, call
 * StartListening only if it returned true, and call Dispose at the end to stop the listener and
 * release the mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace FftTrainer.App;

internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The default identity names both the mutex and the pipe, so processes sharing an identity
    /// find the same owner.
    /// </summary>
    private const string ProductIdentity = "FftTrainer.6D3D969B-6304-451A-8BD7-B0640A351456";
    /// <summary>
    /// The owner echoes this same byte back as its acknowledgement.
    /// </summary>
    private const byte ActivateRequest = 1;
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private Task? _listener;
    private bool _ownsMutex;
    private readonly CancellationTokenSource _stop = new();

    internal SingleInstance(string identity = ProductIdentity)
    {
        // "Local\\" scopes the mutex to the session. The pipe name gets the session id appended,
        // for example identity ".1" in session 1.
        _mutex = new(false, "Local\\" + identity);
        _pipeName = $"{identity}.{Process.GetCurrentProcess().SessionId}";
    }

    /// <returns>True when this process owns the application.</returns>
    internal bool EnterOrActivate()
    {
        var timer = Stopwatch.StartNew();
        // Retries for up to 15 seconds, because the owner may still be starting its listener or
        // may be exiting and releasing the mutex.
        while (timer.Elapsed < TimeSpan.FromSeconds(15))
        {
            try { _ownsMutex = _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { _ownsMutex = true; }
            if (_ownsMutex) { return true; }
            // Blocking here is possible because TryActivateAsync uses ConfigureAwait(false)
            // throughout.
            if (TryActivateAsync().GetAwaiter().GetResult()) { return false; }
            Thread.Sleep(50);
        }
        throw new TimeoutException("The existing FftTrainer instance did not respond.");
    }

    internal void StartListening(Func<CancellationToken, Task<bool>> activate, Action<Exception> log)
    {
        if (!_ownsMutex || _listener is not null)
        {
            throw new InvalidOperationException("Only the mutex owner can start the activation listener.");
        }
        // The first pipe is created on the calling thread, so it exists once this returns and any
        // creation error reaches the caller.
        var first = CreatePipe();
        _listener = Task.Run(async () =>
        {
            var server = first;
            try
            {
                while (!_stop.IsCancellationRequested && server is not null)
                {
                    using (server)
                    {
                        await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                        using var request = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                        // One two-second budget covers the read, the activate callback and the
                        // reply.
                        request.CancelAfter(TimeSpan.FromSeconds(2));
                        try
                        {
                            var buffer = new byte[1];
                            var ready = await server.ReadAsync(buffer, request.Token).ConfigureAwait(false) == 1
                                && buffer[0] == ActivateRequest;
                            // WaitAsync bounds the callback even if it ignores the token. A false
                            // result sends no reply, so the client's read fails and that client
                            // retries.
                            if (ready) { ready = await activate(request.Token).WaitAsync(request.Token).ConfigureAwait(false); }
                            if (ready) { await server.WriteAsync(buffer, request.Token).ConfigureAwait(false); }
                        }
                        catch (IOException) { }
                        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
                        catch (Exception ex) { log(ex); }
                    }
                    // Once the using block has disposed the old pipe, clearing it stops the
                    // finally block from touching it again.
                    server = null;
                    if (!_stop.IsCancellationRequested) { server = CreatePipe(); }
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception ex) { log(ex); }
            finally { server?.Dispose(); }
        });
    }

    /// <summary>
    /// Only one server instance exists at a time, and CurrentUserOnly admits only the same user.
    /// </summary>
    private NamedPipeServerStream CreatePipe() => new(_pipeName, PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    private async Task<bool> TryActivateAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
            await client.WriteAsync(new byte[] { ActivateRequest }, timeout.Token).ConfigureAwait(false);
            var reply = new byte[1];
            // This succeeds only when exactly the request byte comes back.
            return await client.ReadAsync(reply, timeout.Token).ConfigureAwait(false) == 1
                && reply[0] == ActivateRequest;
        }
        catch (IOException) { return false; }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public void Dispose()
    {
        // Cancelling ends the pending WaitForConnectionAsync. A Mutex must be released on the
        // thread that acquired it, so Dispose belongs on the EnterOrActivate thread.
        _stop.Cancel();
        try { _listener?.GetAwaiter().GetResult(); } finally
        {
            if (_ownsMutex) { _mutex.ReleaseMutex(); _ownsMutex = false; }
            _mutex.Dispose();
            _stop.Dispose();
        }
    }
}
