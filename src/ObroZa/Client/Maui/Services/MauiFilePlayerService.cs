/*
 * Serves a file from a vault container to a player. For web and video content it picks a free
 * loopback port, starts an EmbedIO server there with a vault module bound to the container and
 * file path, and returns the server address. For PDF it copies the file out of the container into
 * memory and returns a looked-up prefix plus Base64 text. The last container and server are kept
 * in fields so CloseAsync can release them.
 */
using EmbedIO;
using App.VideoPlayback;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Helpers;
using ObroZa.Client.Maui.LocalWeb;

namespace ObroZa.Client.Maui.Services;

public class MauiFilePlayerService : IFilePlayerService
{
    WebServer _webServer = null!;
    IContainerService container = null!;
    public async Task<string> GetHtmlUri(string filePath, IContainerService containerService)
    {
        this.container = containerService;

        var port = LocalHttpHelper.FreeTcpPort();

        var url = string.Format("http://127.0.0.1:{0}/", port);

        // Fire and forget Task for the server
        await Task.Factory.StartNew(async () =>
        {
            // The using disposes the server once RunAsync ends; the field keeps a reference so
            // CloseAsync can stop it sooner.
            using (_webServer = new WebServer(HttpListenerMode.EmbedIO, url))
            {
                _webServer.WithModule(
                    new LocalWebVaultModule(containerService, "/", filePath));
                await _webServer.RunAsync();
            }
        });
        return url;
    }
    public async Task<string> GetVideoUrl(string filePath, IContainerService containerService)
    {
        this.container = containerService;

        var port = LocalHttpHelper.FreeTcpPort();

        string serverUrl = string.Format("http://127.0.0.1:{0}/", port);

        // Fire and forget Task for the server
        await Task.Factory.StartNew(async () =>
        {
            using (_webServer = new WebServer(HttpListenerMode.EmbedIO, serverUrl))
            {
                _webServer = _webServer.WithModule(
                    new LocalVideoVaultModule(containerService, "/", filePath));
                await _webServer.RunAsync();
            }
        });
        return $"{serverUrl}/video.mp4";
    }

    public async Task<string> GetPdfUri(string filePath, IContainerService containerService)
    {
        this.container = containerService;
        // The container must be opened before its filename and file stream can be read.
        container.Open(filePath, LocalVaultModuleBase.OpenKey, false);
        var fileName = containerService.filename;
        using var fileStream = containerService.OpenFileEx(fileName, LocalVaultModuleBase.FileKey);
        var memoryStream = new MemoryStream();
        fileStream.CopyTo(memoryStream);
        memoryStream.Seek(0, SeekOrigin.Begin);
        return StringTable.Lookup(30501) + Convert.ToBase64String(memoryStream.ToArray());
    }
    public async Task CloseAsync()
    {
        // Null-conditional calls let this run even if no Get method has set the fields.
        container?.Close(false);
        _webServer?.Dispose();
    }

    public async Task<string> GetVideoMp4Url(string filePath, IContainerService containerService)
    {
        return "";
    }
}
