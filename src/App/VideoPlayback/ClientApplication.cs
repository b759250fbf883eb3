/*
 * Sets up the app: it picks a free loopback port, starts a local EmbedIO web server for stream
 * requests on it, shows the main page and stores the device key and downloads folder in
 * AppConstants. On start, OnStart loads saved download packages from the database into
 * Holder.PackageList. When a page disappears, OnPageDisappearing writes back only the packages
 * whose progress lies strictly between 0 and 100. AppConstants and Holder.PackageList are the
 * shared state between these steps.
 */
using EmbedIO;
using EmbedIO.WebApi;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Core.Utils;
using ObroZa.Client.Maui.LocalWeb;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Download;
using System.Net;
using System.Net.Sockets;
using Application = Microsoft.Maui.Controls.Application;

namespace App.VideoPlayback;

public partial class ClientApplication : Application
{
    IDbContextFactory<ClientAppDbContext>? _dbContextFactory;

    private readonly IBitDeviceCoordinator _bitDeviceCoordinator;

    private readonly IWindowEventsService _windowEventsService;

    public ClientApplication(MainPage mainPage, IBitDeviceCoordinator bitDeviceCoordinator, IDbContextFactory<ClientAppDbContext> dbContextFactory, IWindowEventsService windowEventsService)
    {
        _dbContextFactory = dbContextFactory;
        _bitDeviceCoordinator = bitDeviceCoordinator;

        Application.Current!.PageDisappearing += OnPageDisappearing;
        InitializeComponent();

        // The port goes into AppConstants so other code can reach the local server. The url below
        // is built from the same value.
        AppConstants.FreePort = GetFreePort();
        var url = $"http://127.0.0.1:{AppConstants.FreePort}/";
        // The server task is not awaited, so the constructor goes on while RunAsync keeps serving.
        // The using disposes the server only after RunAsync ends.
        _ = Task.Factory.StartNew(async () =>
        {
            using var server = new WebServer(HttpListenerMode.EmbedIO, url);
            server.WithCors("*", "*", "*");
            server.WithWebApi("/stream", m => m.WithController(() => new StreamController()));

            await server.RunAsync();
        });

        MainPage = new NavigationPage(mainPage);

        // Blocks the constructor until the device id task completes.
        AppConstants.DeviceKey = _bitDeviceCoordinator.GetDeviceId().GetAwaiter().GetResult();

        AppConstants.DownloadsFolder = Path.Combine(FileSystem.AppDataDirectory, "Downloads");
        _windowEventsService = windowEventsService;
    }

    public static int GetFreePort()
    {

        // Port 0 makes the OS assign a free loopback port. The listener is stopped right away so
        // the web server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
    protected override async void OnStart()
    {

        try
        {
            await using var dbContext = await _dbContextFactory!.CreateDbContextAsync();

            await dbContext.DownloadPackages.ForEachAsync(delegate (DownloadPackageDto result)
            {
                // The JSON round-trip converts the stored DTO into a Downloader.DownloadPackage by
                // matching property names.
                var downloadPackage = JsonConvert.DeserializeObject<Downloader.DownloadPackage>(JsonConvert.SerializeObject(result));
                Holder.PackageList.Add(downloadPackage!);
            });
            base.OnStart();
        }
        catch (Exception)
        {
        }
    }

    private async void OnPageDisappearing(object? sender, Page page)
    {
        try
        {
            _windowEventsService.Windowclosing();

            var unfinishedDtos = new List<DownloadPackageDto>();

            // Packages at 0 or 100 are not saved. If SaveProgress has a fraction, the int cast
            // truncates it, so 99.9 counts as 99 and is kept.
            var unfinished = Holder.PackageList.Where(p => (int)p.SaveProgress > 0 && (int)p.SaveProgress < 100).ToList();
            unfinished.ForEach(async p => {
                var dto = JsonConvert.DeserializeObject<DownloadPackageDto>(JsonConvert.SerializeObject(p));
                unfinishedDtos.Add(dto!);
            });

            await using var dbContext = await _dbContextFactory!.CreateDbContextAsync();
            // Every stored row is deleted in the database before the unfinished set is added. The
            // table then holds only the packages in progress at this moment.
            await dbContext.DownloadPackages.ExecuteDeleteAsync();
            await dbContext.SaveChangesAsync();
            await dbContext.AddRangeAsync(unfinishedDtos);
            await dbContext.SaveChangesAsync();
        }
        catch (Exception)
        {
        }
    }
}
