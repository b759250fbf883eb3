// Stand-in for the app's API server: answers api/Content/Retrieve2 and api/PushNotification/RegisterDevice on EmbedIO.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;

namespace ApiServer;

public record CatalogueEntry(int ActivationId, int? ContentId, string Link);

public record VodRequest(int ActivationId, int? ContentId, string DeviceKey);

public record DeviceRegistration(string InstallationId, string Platform, string PushChannel);

public static class ApiServerHost
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly ConcurrentDictionary<string, DeviceRegistration> Devices = new();

    /// <summary>Devices registered through api/PushNotification/RegisterDevice, by InstallationId (shared by all servers of the process).</summary>
    public static IReadOnlyDictionary<string, DeviceRegistration> Registrations => Devices;

    /// <summary>Starts a server on <paramref name="address"/> serving the catalogue at <paramref name="cataloguePath"/>;
    /// it accepts connections when this returns. Dispose the server to stop it.</summary>
    public static WebServer Start(string address, string cataloguePath)
    {
        var catalogue = JsonSerializer.Deserialize<CatalogueEntry[]>(File.ReadAllText(cataloguePath), Json) ?? [];
        var server = new WebServer(HttpListenerMode.EmbedIO, address)
            .WithWebApi("/api", api => api.WithController(() => new ApiController(catalogue)));

        // RunAsync starts the HttpListener synchronously before its first await, so the
        // listener is up once the call returns; a failure to listen shows as a faulted task.
        var run = server.RunAsync();
        if (run.IsFaulted)
        {
            server.Dispose();
            run.GetAwaiter().GetResult();
        }
        return server;
    }

    internal static void Register(DeviceRegistration device)
    {
        Devices[device.InstallationId] = device;
        Console.WriteLine($"Registered device {device.InstallationId} ({device.Platform}): {device.PushChannel}");
    }
}

internal sealed class ApiController(IReadOnlyList<CatalogueEntry> catalogue) : WebApiController
{
    [Route(HttpVerbs.Post, "/Content/Retrieve2")]
    public async Task Retrieve2()
    {
        var vod = await ReadBodyAsync<VodRequest>();
        if (vod == null || string.IsNullOrEmpty(vod.DeviceKey))
        {
            Response.StatusCode = 400;
            return;
        }
        var entry = catalogue.FirstOrDefault(e => e.ActivationId == vod.ActivationId && e.ContentId == vod.ContentId);
        if (entry == null)
        {
            Response.StatusCode = 404;
            return;
        }
        var body = JsonSerializer.SerializeToUtf8Bytes(entry.Link);
        Response.ContentType = "application/json";
        Response.ContentLength64 = body.Length;
        await Response.OutputStream.WriteAsync(body, HttpContext.CancellationToken);
    }

    [Route(HttpVerbs.Post, "/PushNotification/RegisterDevice")]
    public async Task RegisterDevice()
    {
        var device = await ReadBodyAsync<DeviceRegistration>();
        if (device == null || string.IsNullOrEmpty(device.InstallationId) || string.IsNullOrEmpty(device.PushChannel))
        {
            Response.StatusCode = 400;
            return;
        }
        ApiServerHost.Register(device);
        Response.StatusCode = 200;
    }

    // Malformed JSON reads as null.
    private async Task<T?> ReadBodyAsync<T>() where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(Request.InputStream, ApiServerHost.Json, HttpContext.CancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
