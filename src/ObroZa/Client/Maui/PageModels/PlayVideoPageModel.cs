/*
 * Plays a product's content video after checking its open allowance, then serves the file to the
 * media player from a local web server. Setting PageRequest runs the whole flow: it stores the
 * product and content, stops with an alert if the product is expired, loads or creates the
 * analytics records, and builds a ContentValidationTrackingModel from them. If opens remain, it
 * starts an EmbedIO server on a free localhost port and points VideoSource at it. ClosePage and
 * the page-disappearing command later close the container service, and the command also disposes
 * the server.
 */
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Platform;
using System.Windows.Input;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EmbedIO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Devices;
using App.VideoPlayback;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.LocalWeb;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using Plugin.Maui.ScreenSecurity;
using Application = Microsoft.Maui.Controls.Application;

namespace ObroZa.Client.Maui.PageModels;

public partial class PlayVideoPageModel : ObservableObject
{
    /// <summary>
    /// The {0} slot takes the free port chosen when playback starts.
    /// </summary>
    private const string ServerUrlFormat = "http://localhost:{0}/";
    private const string VideoPath = "VIDEO_PATH";
    private const string UserIdStorageKey = Keys.UserId;
    private const string ProductExpiredTitle = "PRODUCT_EXPIRED_TITLE";
    /// <summary>
    /// The {0} slot takes the expired product's name.
    /// </summary>
    private const string ProductExpiredMessageFormat = "PRODUCT_EXPIRED_MESSAGE {0}";
    private const string OkButtonText = "OK_BUTTON_TEXT";
    private const string LaptopIdiom = "LAPTOP_IDIOM";
    private const string OtherIdiom = "OTHER_IDIOM";
    private const string PublicIpAddress = "PUBLIC_IP_ADDRESS";

    public PlayVideoPageModel()
    {
        // The page binds its disappearing event to this command so that the server is torn down
        // when the page goes away.
        PageDisappearingCommand = new Command(OnPageDisappearing);
    }

    /// <summary>
    /// The generated setter calls OnPageRequestChanged each time a new value is assigned.
    /// </summary>
    [ObservableProperty] private ShowPageRequest? pageRequest;

    [AutoInject] private IExceptionHandler exceptionHandler { get; set; } = default!;

    public RioProductDto CurrentProduct { get; set; }
    public RioContentDto CurrentContent { get; set; }
    
    public ContentValidationTrackingModel ContentValidationTrackingModel { get; set; }
    
    [AutoInject] private IBitDeviceCoordinator bitDeviceCoordinator = default!;
    
    [AutoInject] private ObroZa.Shared.Services.Contracts.IStorageService storageService = default!;
    
    [AutoInject] private IContainerService containerService = default!;
    
    [AutoInject] private IDataService dataService = default!;
    
    [AutoInject] private IFilePlayerService filePlayerService = default!;
    
    [ObservableProperty]
    public string? videoSource;

    [ObservableProperty] private MediaElementState mediaElementState = default!;

    [ObservableProperty] private double speed;

    public Analytics21 Analytics21 { get; set; } = default!;
    
    public AnalyticsLog21 AnalyticsLog21 { get; set; } = default!;
    
    public AnalyticsDetails21 AnalyticsDetails21 { get; set; } = default!;

    public ICommand PageDisappearingCommand { get; private set; }
    
    public void OnPageDisappearing()
    {
        // The check stops teardown from running before a server was ever started, for example when
        // the product was expired or had no opens left. The container service is closed before the
        // server is disposed.
        if (_server != null)
        {
            containerService.Close(false);
            _server.Dispose();
        }
    }

    /// <summary>
    /// Assigned inside the background task that runs the server, so it stays null until playback
    /// has actually started.
    /// </summary>
    private WebServer? _server;

    /// <summary>
    /// This method is async void, so callers cannot await it. Any failure while saving is swallowed
    /// and the running watch time is simply not stored. The id returned by the save is written back
    /// onto the details record that later saves reuse.
    /// </summary>
    public async void SaveAnalyticsDetailsAfter360SecondsInterval(long watchTimeInSeconds)
    {
        try
        {
            AnalyticsDetails21.WatchTimeInSecondsDetails = watchTimeInSeconds;
            AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;
            var id = await dataService.SaveAnalyticsDetails(AnalyticsDetails21);
            AnalyticsDetails21._Id = id;
        }
        catch
        {
            //ignored
        }
    }

    /// <summary>
    /// Runs whenever PageRequest is set. A null request does nothing. Any exception goes to the
    /// exception handler, and the product, content and records may be left partly assigned.
    /// </summary>
    async partial void OnPageRequestChanged(ShowPageRequest? value)
    {
        try
        {
            if (value == null)
            {
                return;
            }

            CurrentProduct = value.Product;
            CurrentContent = value.Content;

            // An expired product stops the flow before any analytics are read. CurrentProduct and
            // CurrentContent are still assigned.
            if (value.Product.IsExpired)
            {
                var message = string.Format(ProductExpiredMessageFormat, value.Product.Name);
                await Application.Current.MainPage.DisplayAlert(ProductExpiredTitle, message, OkButtonText);
                return;
            }

            // The lookup is keyed by content id, product id, the stored user id and the activation
            // id. The user id is read from storage again for each record.
            Analytics21 = await dataService.GetAnalytics21ById(Convert.ToInt32(CurrentContent.Id),
                Convert.ToInt32(CurrentProduct.ProductId),
                Convert.ToInt32(await storageService.GetItem(UserIdStorageKey)), CurrentProduct.Id);
            // If nothing is stored for this key, a blank record is used so the tracking model
            // below still gets counter values.
            if (Analytics21 == null)
            {
                Analytics21 = new Analytics21();
            }

            AnalyticsDetails21 = await dataService.GetAnalyticsDetailsById(Convert.ToInt32(CurrentContent.Id),
                Convert.ToInt32(CurrentProduct.ProductId),
                Convert.ToInt32(await storageService.GetItem(UserIdStorageKey)), CurrentProduct.Id);
            if (AnalyticsDetails21 == null)
            {
                // A new details record starts with zero opens and zero watch time, and its start
                // time is now.
                AnalyticsDetails21 = new AnalyticsDetails21
                {
                    SyncId = Guid.Empty,
                    ActivationId = CurrentProduct.Id,
                    ProductId = CurrentContent.ProductId,
                    ContentId = Convert.ToInt32(CurrentContent.Id),
                    TenantId = Convert.ToInt32(CurrentProduct.TenantId),
                    UserId = Convert.ToInt32(await storageService.GetItem(UserIdStorageKey)),
                    OpensDetails = 0,
                    WatchTimeInSecondsDetails = 0,
                    StartDateTimeDetails = DateTime.Now
                };
            }

            var deviceType = DeviceInfo.DeviceType.ToString();
            var deviceIdiom = await bitDeviceCoordinator.IsRunningOnLaptop() ? LaptopIdiom : OtherIdiom;

            // Unlike the two records above, the log entry is always created fresh. It is marked
            // unsynced, with an empty sync id and the minimum sync date.
            AnalyticsLog21 = new AnalyticsLog21
            {
                ActivationId = CurrentProduct.Id,
                ProductId = CurrentContent.ProductId,
                ContentId = Convert.ToInt32(CurrentContent.Id),
                ContentKey = CurrentContent.ContentKey,
                StartedAt = DateTimeOffset.Now,
                Sync = false,
                SyncId = Guid.Empty,
                SyncDate = DateTimeOffset.MinValue,
                TenantId = Convert.ToInt32(CurrentProduct.TenantId),
                UserId = Convert.ToInt32(await storageService.GetItem(UserIdStorageKey)),
                DeviceName = DeviceInfo.Name,
                DeviceIdeom = deviceIdiom,
                DeviceType = deviceType,
                PublicIpAddress = PublicIpAddress
            };

            // The activation's debited total is read on every non-expired request, before the opens
            // check, and starts the product debit counter.
            var watchTimeInSecondsDebitForProduct = await dataService.WatchTimeInSecondsDebitForProductByActivationId(CurrentProduct.Id);

            // The model combines serial-key limits, additional and consumed amounts, and
            // per-content details for both opens and watch time. It also takes the product debit
            // counter and the watch-time type as an int.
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
                (long)CurrentContent.ProductTotalAllowedDuration,
                watchTimeInSecondsDebitForProduct,
                Convert.ToInt32(CurrentProduct.SerialKeyEWatchTimeType));

            // A balance of zero or less shows the model's own title and message and returns. No
            // server is started in that case.
            if (ContentValidationTrackingModel.OpensBalanceTotal <= 0)
            {
                await Application.Current.MainPage.DisplayAlert(ContentValidationTrackingModel.OpensBalanceTotalTitle,
                    ContentValidationTrackingModel.OpensBalanceTotalMessage, OkButtonText);
                return;
            }

            var port = ClientApplication.GetFreePort();
            var url = string.Format(ServerUrlFormat, port);

            // Because the lambda is async, StartNew returns a nested task, and awaiting it only
            // waits until RunAsync is first awaited. The server keeps running in the background
            // while this method continues. The using block disposes the server once RunAsync ends.
            await Task.Factory.StartNew(async () =>
            {
                using (_server = new WebServer(HttpListenerMode.EmbedIO, url))
                {
                    // The module serves the request's file path at the root, using the container
                    // service.
                    _server.WithModule(new LocalVideoVaultModule(containerService,
                        "/", value.FilePath));
                    await _server.RunAsync();
                    await Task.Delay(1);
                }
            });

            VideoSource = url + VideoPath;
            // A short pause comes after the source is set and before the device coordinator's
            // SetSecure call.
            await Task.Delay(100);
            await bitDeviceCoordinator.SetSecure("");
        }
        catch (Exception ex)
        {
            exceptionHandler.Handle(ex);
        }
    }
    
    [RelayCommand]
    public async Task ClosePage()
    {
        // The source is cleared first so that the player stops reading from the local server
        // before the container is closed and the page is popped. The server itself is disposed by
        // OnPageDisappearing.
        VideoSource = string.Empty;
        containerService.Close(false);
        await Application.Current.MainPage.Navigation.PopAsync();
    }
}
