// Stand-in for the Downloader package (not served here): real HTTP downloads with byte ranges, pause, cancel and resume from a package.
using System.Net;
using System.Net.Http.Headers;

namespace Downloader;

/// <summary>Downloads one file at a time over HTTP; supports pause, cancel and resume (via a Range request).</summary>
public class DownloadService
{
    private const int BufferSize = 8 * 1024;
    private readonly HttpClient _client = new();
    private readonly object _lock = new();
    private CancellationTokenSource _cts;
    private TaskCompletionSource _pauseGate;   // non-null while paused
    private Task _running = Task.CompletedTask; // completes once the current transfer has fully stopped
    private volatile bool _busy;

    public DownloadPackage Package { get; private set; }
    public bool IsBusy => _busy;

    public event EventHandler<DownloadStartedEventArgs> DownloadStarted;

    public Task DownloadFileTaskAsync(DownloadPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        lock (_lock)
        {
            if (_busy) throw new InvalidOperationException("A download is already running on this DownloadService.");
            _busy = true;
            _pauseGate = null;
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            Package = package;
            package.Status = DownloadStatus.Running;
            package.IsSaveComplete = false;
            _running = RunAsync(package, _cts.Token, cancellationToken);
            return _running;
        }
    }

    private async Task RunAsync(DownloadPackage package, CancellationToken own, CancellationToken caller)
    {
        await Task.Yield(); // never run the transfer synchronously inside the caller's lock
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(own, caller);
        var token = linked.Token;
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(package.FileName));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            long offset = package.ReceivedBytesSize;
            bool tryResume = offset > 0 && File.Exists(package.FileName) && new FileInfo(package.FileName).Length == offset;
            // In this stub the whole file comes over one GET request, resumed with a Range header.
            // The Downloader package can split a file into parallel chunks.
            using var request = new HttpRequestMessage(HttpMethod.Get, package.Address);
            if (tryResume) request.Headers.Range = new RangeHeaderValue(offset, null);

            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Download failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);

            bool append = tryResume && response.StatusCode == HttpStatusCode.PartialContent;
            if (append && response.Content.Headers.ContentRange?.From is long from && from != offset)
                throw new HttpRequestException($"Server resumed at byte {from}, expected {offset}.");
            if (!append) offset = 0;

            var headers = response.Content.Headers;
            long total = headers.ContentRange?.Length ?? (headers.ContentLength is long len ? offset + len : 0);
            package.TotalFileSize = total;
            package.ReceivedBytesSize = offset;
            package.SaveProgress = Percent(offset, total);
            // DownloadStarted is the only event this stub raises, and progress shows only in the
            // package's fields. The Downloader package also raises DownloadProgressChanged and
            // DownloadFileCompleted.
            DownloadStarted?.Invoke(this, new DownloadStartedEventArgs { FileName = package.FileName, TotalBytesToReceive = total });

            await using (var file = new FileStream(package.FileName, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, BufferSize, useAsync: true))
            await using (var body = await response.Content.ReadAsStreamAsync(token))
            {
                var buffer = new byte[BufferSize];
                while (true)
                {
                    var gate = _pauseGate;
                    // Nothing in this stub completes the pause gate, so a paused transfer waits
                    // here until it is cancelled. The Downloader package's DownloadService has
                    // Resume to continue it.
                    if (gate != null) await gate.Task.WaitAsync(token);
                    int read = await body.ReadAsync(buffer, token);
                    if (read == 0) break;
                    // Not cancellable: the file and ReceivedBytesSize must stay in step.
                    await file.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None);
                    package.ReceivedBytesSize += read;
                    package.SaveProgress = Percent(package.ReceivedBytesSize, total);
                }
                await file.FlushAsync(CancellationToken.None);
            }

            if (total > 0 && package.ReceivedBytesSize != total)
                throw new IOException($"Connection closed after {package.ReceivedBytesSize} of {total} bytes.");
            package.TotalFileSize = package.ReceivedBytesSize;
            package.SaveProgress = 100;
            package.IsSaveComplete = true;
            package.Status = DownloadStatus.Completed;
        }
        catch (Exception) when (token.IsCancellationRequested) // cancellation may also surface as IO/disposed errors
        {
            package.Status = _pauseGate != null ? DownloadStatus.Paused : DownloadStatus.Stopped;
        }
        catch (Exception)
        {
            package.Status = DownloadStatus.Failed;
        }
        finally
        {
            _busy = false;
        }
    }

    private static double Percent(long received, long total) => total > 0 ? Math.Min(100.0, 100.0 * received / total) : 0;

    public void Pause()
    {
        lock (_lock) _pauseGate ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_busy && Package != null) Package.Status = DownloadStatus.Paused;
    }

    public void CancelAsync()
    {
        lock (_lock)
        {
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    public async Task CancelTaskAsync()
    {
        Task running;
        lock (_lock) running = _running;
        CancelAsync();
        await running;
    }
}
