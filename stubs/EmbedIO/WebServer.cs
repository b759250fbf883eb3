// Stand-in for the EmbedIO package (not served here): a small web server on System.Net.HttpListener.
using System.Net;
using System.Text;

namespace EmbedIO;

public class WebServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<IWebModule> _modules = new();
    private readonly CancellationTokenSource _stopped = new();
    private readonly object _gate = new();
    private bool _disposed;
    internal string[]? Cors; // origins, headers, methods

    /// <summary>
    /// The mode argument is ignored and System.Net.HttpListener always serves. In EmbedIO,
    /// HttpListenerMode.EmbedIO selects that library's own listener implementation.
    /// </summary>
    public WebServer(HttpListenerMode mode, string urlPrefix)
        => _listener.Prefixes.Add(urlPrefix.EndsWith('/') ? urlPrefix : urlPrefix + "/");

    public WebServer WithModule(IWebModule module)
    {
        _modules.Add(module);
        return this;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        using var registration = cancellationToken.Register(Dispose);
        lock (_gate)
        {
            if (_disposed) return;
            _listener.Start();
        }
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_stopped.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            try { _listener.Close(); } catch { /* already gone */ }
        }
        _stopped.Cancel();
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            if (Cors is { } cors)
            {
                response.Headers["Access-Control-Allow-Origin"] = cors[0];
                response.Headers["Access-Control-Allow-Headers"] = cors[1];
                response.Headers["Access-Control-Allow-Methods"] = cors[2];
                if (string.Equals(context.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 204;
                    return;
                }
            }
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            foreach (var module in _modules)
            {
                var rest = RelativePath(module.BaseRoute, path);
                if (rest == null) continue;
                try
                {
                    await module.HandleRequestAsync(new ListenerContext(context, rest, _stopped.Token)).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var body = Encoding.UTF8.GetBytes(ex.Message);
                    response.StatusCode = 500;
                    response.ContentType = "text/plain";
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                }
                return;
            }
            response.StatusCode = 404;
        }
        catch
        {
            // Client went away or the response was already under way: nothing more to send.
        }
        finally
        {
            try { response.Close(); } catch { /* client went away */ }
        }
    }

    // The part of path below baseRoute (always starting with "/"), or null when the module does not take it.
    private static string? RelativePath(string baseRoute, string path)
    {
        var root = baseRoute.TrimEnd('/');
        if (!path.StartsWith(root, StringComparison.Ordinal)) return null;
        var rest = path[root.Length..];
        if (rest.Length == 0) return "/";
        return rest[0] == '/' ? rest : null;
    }
}

public static class WebServerExtensions
{
    public static WebServer WithCors(this WebServer server, string origins = "*", string headers = "*", string methods = "*")
    {
        // Here the server itself adds the three headers to every response and answers any OPTIONS
        // request with 204 before modules run, rather than through a CorsModule as in EmbedIO.
        server.Cors = [origins, headers, methods];
        return server;
    }
}
