/*
 * Provides WPF binding converters and a single-instance guard. PortraitConverter turns a bound
 * PortraitIdentity into a frozen bitmap, resolved through a catalog loaded from the application
 * folder and local app data, and caches each result. MultiplierConverter binds an int setting to a
 * set of toggle options. SingleInstance uses a session-local named mutex to pick the primary
 * process. A later process then sends a one-byte request over a named pipe, and the primary echoes
 * it back once it has activated itself. Call EnterOrActivate first, call StartListening only after
 * it returns true, and call Dispose to stop listening and release the mutex.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using FftTrainer.Core;

namespace FftTrainer.App;

public sealed class PortraitConverter : IValueConverter {
    static PortraitCatalog LoadCatalog() =>
        PortraitCatalog.Load(AppContext.BaseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    PortraitCatalog catalog = LoadCatalog();
    /// <summary>
    /// Null results are cached too, so a missing or undecodable image is not retried until Reload
    /// replaces the catalog and clears the cache.
    /// </summary>
    readonly Dictionary<(PortraitIdentity, string), BitmapSource?> cache = new();
    public void Reload() { catalog = LoadCatalog(); cache.Clear(); }
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) {
        if (value is not PortraitIdentity identity) return null;
        // "job" uses the job illustration path. Any other variant, including the default "face"
        // and "thumbnail", uses the face path.
        var variant = parameter as string ?? "face";
        var key = (identity, variant);
        if (cache.TryGetValue(key, out var cached)) return cached;
        BitmapSource? image = null;
        var paths = catalog.Resolve(identity);
        var path = variant == "job" ? paths.JobIllustration : paths.Face;
        if (path is not null) try {
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the stream is not needed after
            // loading.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.UriSource = new(path, UriKind.Absolute);
            decoded.EndInit();
            image = variant == "thumbnail"
                ? new CroppedBitmap(decoded, new(0, 0, decoded.PixelWidth, decoded.PixelHeight / 2))
                : decoded;
            // Freezing makes the cached bitmap immutable and shareable across threads.
            image.Freeze();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException) {}
        // A decode failure caught above leaves image null, and that null is cached.
        cache[key] = image;
        return image;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class MultiplierConverter : IValueConverter {
    /// <summary>
    /// Returns true when the bound int equals the ConverterParameter, which must be a numeric
    /// string parsed with invariant culture. For example, a value of 2 with parameter "2" gives
    /// true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int v && v == int.Parse((string)parameter!, CultureInfo.InvariantCulture);
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? int.Parse((string)parameter!, CultureInfo.InvariantCulture) : Binding.DoNothing;
}

sealed class SingleInstance : IDisposable {
    const string ProductIdentity = "FftTrainer.6D3D969B-6304-451A-8BD7-B0640A351456";
    const byte ActivateRequest = 1;
    readonly Mutex _mutex;
    readonly string _pipeName;
    readonly CancellationTokenSource _stop = new();
    Task? _listener;
    bool _ownsMutex;

    internal SingleInstance(string identity = ProductIdentity) {
        // "Local\\" scopes the mutex to the current session, and the false argument means
        // constructing it does not take ownership.
        _mutex = new(false, "Local\\" + identity);
        // Appending the session id keeps pipe names in different sessions from colliding.
        _pipeName = identity + "." + Process.GetCurrentProcess().SessionId;
    }

    /// <summary>
    /// Returns true when this process becomes the owner, or false when an existing owner
    /// acknowledged activation. It retries every 50 ms, and each activation attempt has its own
    /// 1-second limit, until 15 seconds pass and it throws.
    /// </summary>
    internal bool EnterOrActivate() {
        // A recently-dead owner may still hold the named mutex while its pipe connection leaves the
        // AbandonedMutexException window, so "not owner" is retried rather than treated as authority.
        var gate = Stopwatch.StartNew();
        while (gate.Elapsed < TimeSpan.FromSeconds(15)) {
            try { _ownsMutex = _mutex.WaitOne(0); }
            catch (AbandonedMutexException) { _ownsMutex = true; }
            if (_ownsMutex) return true;
            if (TryActivateAsync().GetAwaiter().GetResult()) return false;
            Thread.Sleep(50);
        }
        throw new TimeoutException("The existing FftTrainer instance did not respond.");
    }
    internal void StartListening(Func<CancellationToken, Task<bool>> activate, Action<Exception> log) {
        if (!_ownsMutex || _listener is not null)
            throw new InvalidOperationException("Only the mutex owner can start the activation listener.");
        // Creating the first pipe before Task.Run means a creation failure throws to the caller,
        // and the pipe already exists when this method returns.
        var first = CreatePipe();
        _listener = Task.Run(async () => {
            var server = first;
            try {
                while (!_stop.IsCancellationRequested && server is not null) {
                    // `using` closes a disconnected client's pipe handle on every iteration (the
                    // later assignment of `server:` does not dispose the pipe already in use).
                    using (server) {
                        await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                        using var request = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                        // Reading the request, running the activate callback and writing the reply
                        // together get 2 seconds.
                        request.CancelAfter(TimeSpan.FromSeconds(2));
                        try {
                            var buffer = new byte[1];
                            var valid = await server.ReadAsync(buffer, request.Token).ConfigureAwait(false) == 1 &&
                                buffer[0] == ActivateRequest;
                            if (valid) valid = await activate(request.Token).WaitAsync(request.Token).ConfigureAwait(false);
                            // Echoing the request byte is the acknowledgement TryActivateAsync
                            // waits for, and it is sent only if activate returned true.
                            if (valid) await server.WriteAsync(buffer, request.Token).ConfigureAwait(false);
                        } catch (IOException) {
                            // A client can disconnect while the single-byte handshake is in flight.
                        } catch (OperationCanceledException) when (request.IsCancellationRequested) {
                            // One unresponsive/stale probe must not waste the startup timeout of
                            // the process that is still waiting for its primary instance's reply.
                        } catch (Exception ex) { log(ex); }
                    }
                    // Clearing server lets the loop exit when stopping, and it stops the finally
                    // block from disposing a pipe the using block already closed.
                    server = null;
                    if (!_stop.IsCancellationRequested) server = CreatePipe();
                }
            } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception ex) { log(ex); }
            finally { server?.Dispose(); }
        });
    }
    /// <summary>
    /// One server instance at a time, reachable only by the same user.
    /// </summary>
    NamedPipeServerStream CreatePipe() => new(_pipeName, PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    /// <summary>
    /// Returns true only if the server echoes ActivateRequest within one second overall. Connection
    /// failures, timeouts and access denial return false so the caller retries.
    /// </summary>
    async Task<bool> TryActivateAsync() {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(timeout.Token).ConfigureAwait(false);
            await client.WriteAsync(new[] { ActivateRequest }, timeout.Token).ConfigureAwait(false);
            var reply = new byte[1];
            return await client.ReadAsync(reply, timeout.Token).ConfigureAwait(false) == 1 && reply[0] == ActivateRequest;
        } catch (IOException) { return false; } catch (OperationCanceledException) when (timeout.IsCancellationRequested) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    public void Dispose() {
        _stop.Cancel();
        // The listener is awaited before the mutex is released. ReleaseMutex must run on the
        // thread that acquired it in EnterOrActivate.
        try { _listener?.GetAwaiter().GetResult(); } finally {
            if (_ownsMutex) { _mutex.ReleaseMutex(); _ownsMutex = false; }
            _mutex.Dispose(); _stop.Dispose();
        }
    }
}
