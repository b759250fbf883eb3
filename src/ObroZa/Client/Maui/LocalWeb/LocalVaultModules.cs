using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Services;

namespace ObroZa.Client.Maui.LocalWeb;

/// <summary>
/// Serves files of a rio container to a local viewer.
/// </summary>
public abstract class LocalVaultModuleBase(IContainerService containerService, string baseRoute, string filePath) : WebModuleBase(baseRoute)
{
    internal const string OpenKey = "ekasekfjgballflkajKJAJ5634fsadflksajewr";
    internal const string FileKey = "fkfkkgkfejksafgkKMAADffffkla129mk101kka";

    private readonly Dictionary<string, byte[]> _files = new();
    private bool _opened;

    public override bool IsFinalHandler => true;

    /// <summary>
    /// The container, opened with its key on first use only; once closed, it is not opened again.
    /// </summary>
    protected IContainerService Container
    {
        get
        {
            lock (_files)
            {
                if (!_opened) containerService.Open(filePath, OpenKey, true);
                _opened = true;
                return containerService;
            }
        }
    }

    /// <summary>
    /// A file of the container, read once; null when the container has no such file.
    /// </summary>
    protected byte[]? ReadFile(string fileName)
    {
        lock (_files)
        {
            if (_files.TryGetValue(fileName, out var bytes)) return bytes;
            if (!Container.FileExists(fileName)) return null;
            using var stream = containerService.OpenFileEx(fileName, FileKey);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return _files[fileName] = memory.ToArray();
        }
    }

    protected static async Task SendAsync(IHttpContext context, byte[] bytes, string contentType, long offset, long length)
    {
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = length;
        await context.Response.OutputStream.WriteAsync(bytes.AsMemory((int)offset, (int)length), context.CancellationToken);
    }
}

/// <summary>
/// Serves the container's video at any path, with byte ranges so that a player can seek.
/// </summary>
public class LocalVideoVaultModule(IContainerService containerService, string baseRoute, string filePath) : LocalVaultModuleBase(containerService, baseRoute, filePath)
{
    protected override async Task OnRequestAsync(IHttpContext context)
    {
        var video = ReadFile(Container.filename);
        if (video is null) { context.Response.StatusCode = 404; return; }
        context.Response.Headers["Accept-Ranges"] = "bytes";
        long start = 0, end = video.Length - 1;
        var range = context.Request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes="))
        {
            var parts = range["bytes=".Length..].Split('-');
            // "bytes=-n" asks for the last n bytes; otherwise "bytes=first-[last]".
            if (parts[0].Length == 0) start = Math.Max(0, video.Length - long.Parse(parts[1]));
            else
            {
                start = long.Parse(parts[0]);
                if (parts[1].Length > 0) end = Math.Min(long.Parse(parts[1]), end);
            }
            if (start > end || start < 0)
            {
                context.Response.StatusCode = 416;
                context.Response.Headers["Content-Range"] = $"bytes */{video.Length}";
                return;
            }
            context.Response.StatusCode = 206;
            context.Response.Headers["Content-Range"] = $"bytes {start}-{end}/{video.Length}";
        }
        await SendAsync(context, video, "video/mp4", start, end - start + 1);
    }
}

/// <summary>
/// Serves the container's HTML content at the root and the files it links by their paths.
/// </summary>
public class LocalWebVaultModule(IContainerService containerService, string baseRoute, string filePath) : LocalVaultModuleBase(containerService, baseRoute, filePath)
{
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".htm"] = "text/html", [".css"] = "text/css", [".js"] = "text/javascript",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".svg"] = "image/svg+xml", [".mp4"] = "video/mp4"
    };

    protected override async Task OnRequestAsync(IHttpContext context)
    {
        var fileName = context.RequestedPath == "/" ? Container.filename : context.RequestedPath.TrimStart('/').Replace('/', '\\');
        var bytes = ReadFile(fileName);
        if (bytes is null) { context.Response.StatusCode = 404; return; }
        await SendAsync(context, bytes, ContentTypes.GetValueOrDefault(Path.GetExtension(fileName), "application/octet-stream"), 0, bytes.Length);
    }
}

/// <summary>
/// Lets the web UI read a container's stream file over the app's local server.
/// </summary>
public class StreamController : WebApiController
{
    [Route(HttpVerbs.Get, "/")]
    public async Task Get([QueryField] string filePath, [QueryField] string fileName)
    {
        using var stream = new MauiContainer2022Service().GetStream(filePath, fileName);
        if (stream is null) { Response.StatusCode = 404; return; }
        Response.ContentType = "application/octet-stream";
        Response.ContentLength64 = stream.Length;
        await stream.CopyToAsync(Response.OutputStream);
    }
}
