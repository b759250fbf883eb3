/*
 * Runs an audio playback page for a licensed content item. Assigning a ShowPageRequest to
 * PageRequest starts the whole flow. The flow copies the product and content from the request,
 * stops if the product has expired, and loads or creates the analytics records for this user and
 * activation. It then builds the open and watch-time balances and stops if no opens remain. After
 * those checks it starts a local EmbedIO server that serves the file through the container
 * service, points Source at that server and requests secure mode. When the page disappears, the
 * container is closed and the server is disposed.
 */
using EmbedIO;
using System.Net;
using System.Net.Sockets;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.Input;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.CBFS;
using ObroZa.Client.Maui.LocalWeb;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Client.Maui.PageModels;

public partial class PlayAudioPageModel : ObservableObject
{
    /// <summary>
    /// Receives every exception raised while OnPageRequestChanged handles a request.
    /// </summary>
    [AutoInject] private IExceptionHandler exceptionHandler { get; set; } = default!;

    /// <summary>
    /// Both are null until the first request arrives, then copied from it before the expiry check.
    /// </summary>
    public RioProductDto? CurrentProduct { get; set; }
    public RioContentDto? CurrentContent { get; set; }

    #region Content Validation Tracking

    /// <summary>
    ///     Keep track of content validation properties such as Opens Total Allowed, Consumed Opens,
    ///     and other properties.
    /// </summary>
    public ContentValidationTrackingModel? ContentValidationTrackingModel { get; set; }

    #endregion Content Validation Tracking

    #region Analytics

    /// <summary>
    /// Holds the per-content totals (added and consumed opens and watch time) that feed the
    /// validation model; it is created empty when the lookup finds nothing.
    /// </summary>
    public ObroZa.Shared.Dtos.Analytics21? Analytics21 { get; set; }

    /// <summary>
    /// Rebuilt on each request with device details and a start time; nothing in this class saves
    /// it.
    /// </summary>
    public ObroZa.Shared.Dtos.AnalyticsLog21? AnalyticsLog21 { get; set; }

    /// <summary>
    /// Loaded or created for each request; SaveAnalyticsDetailsAfter360SecondsInterval updates it
    /// later and stores the id returned by the save.
    /// </summary>
    public ObroZa.Shared.Dtos.AnalyticsDetails21? AnalyticsDetails21 { get; set; }

    #endregion

    #region Services

    [AutoInject] private IBitDeviceCoordinator bitDeviceCoordinator = default!;
    [AutoInject] private IStorageService storageService = default!;
    /// <summary>
    /// Shared by the local web module, which reads the file through it, and by OnPageDisappearing,
    /// which closes it.
    /// </summary>
    [AutoInject] private readonly IContainerService containerService = default!;
    [AutoInject] private IDataService dataService = default!;

    #endregion Services

    /// <summary>
    /// Assigned inside the background server task, so it stays null when a request stops at the
    /// expiry or opens check.
    /// </summary>
    private WebServer? embedIoWebServer;

    public ICommand PageDisappearingCommand { get; private set; }

    public PlayAudioPageModel()
    {
        PageDisappearingCommand = new Command(OnPageDisappearing);
        // Secure mode is requested once playback has been set up; here only if the coordinator is
        // already there, which this constructor does not inject.
        bitDeviceCoordinator?.SetSecure("");
    }

    /// <summary>
    /// Does nothing unless a server was started; the container is closed before the server that
    /// reads from it is disposed.
    /// </summary>
    public void OnPageDisappearing()
    {
        if (embedIoWebServer is not null)
        {
            containerService.Close(false);
            embedIoWebServer.Dispose();
        }
    }

    [RelayCommand]
    public async Task Back()
    {
        await Application.Current!.MainPage!.Navigation.PopAsync();
    }

    /// <summary>
    /// Binding to port 0 makes the operating system pick a free loopback port, for example 54321.
    /// The listener is stopped so the port is released for EmbedIO to bind.
    /// </summary>
    private static int GetRandomUnusedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Requires OnPageRequestChanged to have set AnalyticsDetails21 first. The watch time passed in
    /// replaces the stored value rather than being added to it.
    /// </summary>
    public async void SaveAnalyticsDetailsAfter360SecondsInterval(long watchTimeInSeconds)
    {
        try
        {
            #region Save analytics details to the database 

            AnalyticsDetails21!.WatchTimeInSecondsDetails = watchTimeInSeconds;

            AnalyticsDetails21.EndDateTimeDetails = DateTime.Now;

            AnalyticsDetails21._Id = await dataService.SaveAnalyticsDetails(AnalyticsDetails21);

            #endregion Save analytics details to the database
        }
        catch (Exception exception)
        {
        }
    }

    #region Navigation

    /// <summary>
    /// Assigning this property calls the generated OnPageRequestChanged hook.
    /// </summary>
    [ObservableProperty] private ShowPageRequest pageRequest;

    #region Player

    /// <summary>
    /// Bound to the media player and set to the local server address once the checks pass.
    /// </summary>
    [ObservableProperty] public string source;

    [ObservableProperty] private MediaElementState mediaElementState;

    [ObservableProperty] private double speed;

    #endregion Player

    #region Lifecycle

    partial void OnMediaElementStateChanged(MediaElementState value)
    {
        switch (value)
        {
            case MediaElementState.None:
                break;
            case MediaElementState.Opening:
                break;
            case MediaElementState.Buffering:
                break;
            case MediaElementState.Playing:
                break;
            case MediaElementState.Paused:
                break;
            case MediaElementState.Stopped:
                break;
            case MediaElementState.Failed:
                break;
        }
    }

    /// <summary>
    /// A null request is ignored. The checks run in order (expiry, then opens balance), and each
    /// failed check shows an alert and returns before the server is started.
    /// </summary>
    async partial void OnPageRequestChanged(ShowPageRequest? value)
    {
        try
        {
            if (value is null)
                return;

            CurrentProduct = value.Product;

            CurrentContent = value.Content;

            if (value.Product.IsExpired)
            {
                string message = string.Format("{0} has expired. You need to renew.", value.Product.Name);

                await Application.Current.MainPage
                    .DisplayAlert("Error", message,
                        "OK");
                return;
            }

            #region Load product and content into asynchronous or synchronous properties

            // Convert.ToInt32 throws on text that is not a number; that exception reaches the
            // handler at the end.
            int contentId = Convert.ToInt32(CurrentContent.Id);

            int productId = Convert.ToInt32(CurrentProduct.ProductId);



            // The key is the content id, the product id, the stored user id and the activation id
            // (CurrentProduct.Id).
            Analytics21 = await dataService.GetAnalytics21ById(contentId, productId,
                Convert.ToInt32(await storageService.GetItem(Keys.UserId)),
                CurrentProduct.Id);

            if (Analytics21 is null)
            {
                Analytics21 = new Analytics21();
            }



            AnalyticsDetails21 = await dataService.GetAnalyticsDetailsById(contentId, productId,
                Convert.ToInt32(await storageService.GetItem(Keys.UserId)),
                CurrentProduct.Id);

            // A new details record starts with zero opens and zero watch time; it is only saved
            // later by SaveAnalyticsDetailsAfter360SecondsInterval.
            if (AnalyticsDetails21 == null)
            {
                #region Save AnalyticsDetails

                AnalyticsDetails21 = new AnalyticsDetails21
                {
                    SyncId = Guid.Empty,
                    ActivationId = CurrentProduct.Id,
                    ProductId = CurrentContent.ProductId,
                    ContentId = Convert.ToInt32(CurrentContent.Id),
                    TenantId = Convert.ToInt32(CurrentProduct.TenantId),

                    UserId = Convert.ToInt32(await storageService.GetItem(Keys.UserId)),

                    OpensDetails = 0,
                    WatchTimeInSecondsDetails = 0,
                    StartDateTimeDetails = DateTime.Now
                };

                #endregion Save AnalyticsDetails
            }

            #region Analytics Log

            var deviceType = DeviceInfo.DeviceType.ToString();

            var isRunningOnLaptop = await bitDeviceCoordinator.IsRunningOnLaptop();

            // The idiom label comes from the coordinator's laptop check, not from DeviceInfo.
            var deviceIdiom = isRunningOnLaptop ? "Laptop" : "Smartphone";

            AnalyticsLog21 = new AnalyticsLog21
            {
                SyncId = Guid.Empty,
                ActivationId = CurrentProduct.Id,
                ProductId = CurrentContent.ProductId,
                ContentId = Convert.ToInt32(CurrentContent.Id),
                ContentKey = CurrentContent.ContentKey,
                TenantId = Convert.ToInt32(CurrentProduct.TenantId),

                UserId = Convert.ToInt32(await storageService.GetItem(Keys.UserId)),

                DeviceName = DeviceInfo.Name,
                DeviceIdeom = deviceIdiom,
                DeviceType = deviceType,
                PublicIpAddress = "0.0.0.0",
                Sync = false,
                SyncDate = DateTimeOffset.MinValue,
                StartedAt = DateTimeOffset.Now
            };

            #endregion Analytics Log

            // This is the watch time already debited across the whole activation, not just this
            // content item.
            long watchTimeInSecondsDebitForProduct = await dataService.WatchTimeInSecondsDebitForProductByActivationId(CurrentProduct.Id);

            // The arguments form three groups: opens limits and usage, watch-time limits and
            // usage, and the product-wide duration limit with its debit, followed by the
            // watch-time type.
            ContentValidationTrackingModel = new ContentValidationTrackingModel(
                Convert.ToInt32(CurrentProduct.SerialKeyOpens),
                Analytics21.AdditionalOpens,
                Analytics21.ConsumedOpens,
                AnalyticsDetails21.OpensDetails,

                Convert.ToInt32(CurrentProduct.SerialKeyWatchTime),
                Analytics21.AdditionalWatchTime,
                CurrentContent.DurationInSeconds,
                Analytics21.ConsumedWatchTime,
                AnalyticsDetails21.WatchTimeInSecondsDetails,

                CurrentContent.ProductTotalAllowedDuration,
                watchTimeInSecondsDebitForProduct,
                Convert.ToInt32(CurrentProduct.SerialKeyEWatchTimeType));

            // A zero or negative balance stops here with the model's own title and message, so
            // Source is never set.
            if (ContentValidationTrackingModel.OpensBalanceTotal <= 0)
            {
                await Application.Current.MainPage!.DisplayAlert(ContentValidationTrackingModel.OpensBalanceTotalTitle,
                    ContentValidationTrackingModel.OpensBalanceTotalMessage, "OK");

                return;
            }

            #endregion Load product and content into asynchronous or synchronous properties

            #region Local Web Server

            var port = GetRandomUnusedPort();

            var serverUrl = $"http://localhost:{port}";

            // StartNew with an async lambda returns a nested task, so this await only waits until
            // RunAsync first yields. The server then keeps running in the background, and the
            // using disposes it when RunAsync ends.
            await Task.Factory.StartNew(async () =>
            {
                using var server = embedIoWebServer = new WebServer(HttpListenerMode.EmbedIO, serverUrl);

                // The module is mounted at the root path and serves the request's FilePath through
                // the container service.
                embedIoWebServer.WithModule(new LocalVideoVaultModule(containerService,
                    "/", value.FilePath));

                await embedIoWebServer.RunAsync();

                await Task.Delay(1);
            });

            Source = $"{serverUrl}/{nameof(LocalVideoVaultModule).Replace("Module", "")}/";

            #endregion Local Web Server

            await Task.Delay(100);

            #region Secure Execution Environment

            // Secure mode is only requested after every check has passed and the server has
            // started.
            bitDeviceCoordinator.SetSecure("");

            #endregion Secure Execution Environment
        }
        catch (Exception ex)
        {
            // Covers failed conversions, data-service and storage calls, and server setup up to
            // its first await.
            exceptionHandler.Handle(ex);
        }
    }

    #endregion Lifecycle

    #endregion Navigation
}
