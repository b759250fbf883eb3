/*
 * View model for a video-on-demand page. A page request supplies the product and content, and
 * ShowVoD loads or creates the analytics records for that content, product and user. It then
 * builds a tracking model of remaining opens and watch time, and fetches the playback link into
 * Source only when both balances are positive. ShowVoD must run first, because Disappearing,
 * SaveAnalyticsDetailsAfter360SecondsInterval and the analytics properties read the records it
 * sets. Disappearing records a viewing only once the tracked log debit reaches 30 seconds.
 * ClosePage clears the source, closes the container and pops the page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Controllers;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Content;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using ObroZa.Shared.Services.Implementations;
using App.VideoPlayback;

namespace ObroZa.Client.Maui.PageModels;
public partial class PlayVodPageModel : ObservableObject
{
    /// <summary>
    /// The default! initializers only suppress nullability warnings; nothing in this class assigns
    /// these services.
    /// </summary>
    [AutoInject] private IExceptionHandler exceptionHandler { get; set; } = default!;
    [AutoInject] public readonly IDataService _localDataService;
    [AutoInject] private readonly IAuthTokenProvider tokenProvider = default!;
    [AutoInject] private readonly IProductService productService = default!;
    [AutoInject] public readonly IStorageService _storageService;
    [AutoInject] private readonly IBitDeviceCoordinator deviceService = default!;
    [AutoInject] private readonly IContentService contentService = default!;
    [AutoInject] private IContentController contentController = default!;
    [AutoInject] public readonly IContainerService _containerService;


    /// <summary>
    /// The toolkit generates a PageRequest property with change notification, which calls
    /// OnPageRequestChanged below.
    /// </summary>
    [ObservableProperty]
    private ShowPageRequest pageRequest;
    [ObservableProperty]
    public RioProductDto currentProduct;
    [ObservableProperty]
    public MediaElementState mediaElementState;
    [ObservableProperty]
    private RioContentDto currentContent;
    /// <summary>
    /// These analytics records back plain properties that raise no change notification; ShowVoD
    /// sets them.
    /// </summary>
    private Analytics21 analytics21;
    private AnalyticsDetails21 analyticsDetails21;
    private AnalyticsLog21 analyticsLog21;
    private ContentValidationTrackingModel contentValidationTrackingModel;

    public Analytics21 Analytics21
    {
        get => analytics21;
        set => analytics21 = value;
    }

    public AnalyticsDetails21 AnalyticsDetails21
    {
        get => analyticsDetails21;
        set => analyticsDetails21 = value;
    }

    public AnalyticsLog21 AnalyticsLog21
    {
        get => analyticsLog21;
        set => analyticsLog21 = value;
    }

    public ContentValidationTrackingModel ContentValidationTrackingModel
    {
        get => contentValidationTrackingModel;
        set => contentValidationTrackingModel = value;
    }

    /// <summary>
    /// Overwrites the running watch time and end time on the current details record, saves it, and
    /// keeps the id returned by the save on the record.
    /// </summary>
    public async Task SaveAnalyticsDetailsAfter360SecondsInterval(long watchTimeInSeconds)
    {
        AnalyticsDetails21.WatchTimeInSecondsDetails = watchTimeInSeconds;
        AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;
        AnalyticsDetails21._Id = await _localDataService.SaveAnalyticsDetails(AnalyticsDetails21);
    }


    [ObservableProperty]
    public string source;

    public async Task<string> ShowVoD()
    {
        var contentId = Convert.ToInt32(CurrentContent.Id.Value);

        var productId = Convert.ToInt32(CurrentProduct.ProductId);
        var userId = Convert.ToInt32(await _storageService.GetItem(StringTable.Lookup(29319)));

        // The aggregate and details lookups both use the same four keys: content, product, user
        // and activation id.
        Analytics21 = await _localDataService.GetAnalytics21ById(contentId, productId, userId, CurrentProduct.Id);

        // When nothing is stored, a fresh aggregate with default counters still lets the tracking
        // model be built.
        if (Analytics21 is null)
        {
            Analytics21 = new Analytics21();
        }

        AnalyticsDetails21 = await _localDataService.GetAnalyticsDetailsById(contentId, productId, userId, CurrentProduct.Id);

        // For a first viewing, the new details record starts at zero opens and zero watch time,
        // with an empty SyncId and the start time set to now.
        if (AnalyticsDetails21 is null)
        {
            var analyticsDetails = new AnalyticsDetails21();
            analyticsDetails.SyncId = Guid.Empty;
            analyticsDetails.ActivationId = CurrentProduct.Id;
            analyticsDetails.ProductId = CurrentContent.ProductId;
            analyticsDetails.ContentId = Convert.ToInt32(CurrentContent.Id.Value);
            analyticsDetails.TenantId = Convert.ToInt32(CurrentProduct.TenantId);
            analyticsDetails.UserId = Convert.ToInt32(await _storageService.GetItem(StringTable.Lookup(29319)));
            analyticsDetails.OpensDetails = 0L;
            analyticsDetails.WatchTimeInSecondsDetails = 0L;
            analyticsDetails.StartDateTimeDetails = DateTimeOffset.Now;
            AnalyticsDetails21 = analyticsDetails;
        }

        var deviceType = await deviceService.GetDeviceType();

        var isRunningOnLaptop = await deviceService.IsRunningOnLaptop();

        // Picks one of two looked-up idiom strings, depending on the laptop check.
        var deviceIdiom = isRunningOnLaptop ? StringTable.Lookup(29039) : StringTable.Lookup(29335);

        // Each ShowVoD call starts a new log entry, marked unsynced with MinValue as its sync
        // date, which Disappearing completes and saves.
        var analyticsLog = new AnalyticsLog21();
        analyticsLog.ActivationId = CurrentProduct.Id;
        analyticsLog.ProductId = CurrentContent.ProductId;
        analyticsLog.ContentId = Convert.ToInt32(CurrentContent.Id.Value);
        analyticsLog.ContentKey = CurrentContent.ContentKey;
        analyticsLog.StartedAt = DateTimeOffset.Now;
        analyticsLog.Sync = false;
        analyticsLog.SyncId = Guid.Empty;
        analyticsLog.SyncDate = DateTimeOffset.MinValue;
        analyticsLog.TenantId = Convert.ToInt32(CurrentProduct.TenantId);
        analyticsLog.UserId = Convert.ToInt32(await _storageService.GetItem(StringTable.Lookup(29319)));
        analyticsLog.DeviceName = Environment.MachineName;
        analyticsLog.DeviceIdeom = deviceIdiom;
        analyticsLog.DeviceType = deviceType;
        analyticsLog.PublicIpAddress = ObroZa.Client.Maui.Utils.UriHelper.GetIpAddress();
        AnalyticsLog21 = analyticsLog;


        // The watch time already debited across the whole activation goes into the tracking model
        // alongside the product and content limits.
        var watchTimeInSecondsDebitForProductByActivationId = await _localDataService.WatchTimeInSecondsDebitForProductByActivationId(CurrentProduct.Id);


        // The model combines serial-key allowances, additional and consumed totals, this content's
        // own counters and the product-wide debit, and derives balances and messages from them.
        ContentValidationTrackingModel = new ContentValidationTrackingModel(Convert.ToInt64(CurrentProduct.SerialKeyOpens),
            Analytics21.AdditionalOpens,
            Analytics21.ConsumedOpens,
            AnalyticsDetails21.OpensDetails,
            CurrentProduct.SerialKeyWatchTime,
            Analytics21.AdditionalWatchTime,
            CurrentContent.DurationInSeconds,
            Analytics21.ConsumedWatchTime,
            AnalyticsDetails21.WatchTimeInSecondsDetails,
            CurrentContent.ProductTotalAllowedDuration,
            watchTimeInSecondsDebitForProductByActivationId,
            CurrentProduct.SerialKeyEWatchTimeType
            );

        // Opens are checked before watch time. If either balance is zero or below, an alert shows
        // the model's message and an empty string is returned, leaving Source unchanged.
        if (ContentValidationTrackingModel.OpensBalanceTotal <= 0)
        {
            await Application.Current.MainPage.DisplayAlert(
                StringTable.Lookup(29028),
                ContentValidationTrackingModel.OpensBalanceTotalMessage,
                StringTable.Lookup(29041));

            return "";
        }

        if (ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
        {
            await Application.Current.MainPage.DisplayAlert(
                StringTable.Lookup(29042),
                ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage,
                StringTable.Lookup(29041));

            return "";
        }

        // Playback is only requested after both checks pass; the link from Retrieve2 becomes
        // Source.
        var vod = new Vod
        {
            ActivationId = CurrentProduct.Id,
            ContentId = CurrentContent.Id,
            DeviceKey = AppConstants.DeviceKey
        };

        var accessToken = await tokenProvider.GetAccessTokenAsync();

        var showVideoLink = await contentController.Retrieve2(vod);

        Source = showVideoLink;

        await Task.Delay(100);

        await deviceService.SetSecure("");

        // Returns the new Source, so callers get the same link that the bound property now holds.
        return Source;
    }

    public void Disappearing()
    {
        // With a log debit of 45, opens go up by one, the details watch time becomes the model's
        // cumulative debit, and both records are saved. With a debit of 20, nothing is written.
        if (ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog >= 30)
        {

            AnalyticsDetails21.OpensDetails += 1;
            AnalyticsDetails21.WatchTimeInSecondsDetails = ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails;
            AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;
            _localDataService.SaveAnalyticsDetails(AnalyticsDetails21);
            AnalyticsLog21.WatchDurationInSeconds = ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog;
            AnalyticsLog21.EndedAt = DateTimeOffset.Now;
            _localDataService.SaveAnalyticsLog(AnalyticsLog21);
            // Resetting the debit means a second call does not record the same viewing again.
            ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog = 0;
        }
    }

    /// <summary>
    /// The toolkit generates a ClosePageCommand that runs this method.
    /// </summary>
    [RelayCommand]
    public async Task ClosePage()
    {
        // Clearing Source before navigating away detaches the player from the link.
        Source = string.Empty;
        _containerService.Close(false);
        await Application.Current.MainPage.Navigation.PopAsync();
    }

    /// <summary>
    /// A null request leaves the previous product and content in place.
    /// </summary>
    partial void OnPageRequestChanged(ShowPageRequest value)
    {
        if (value is not null)
        {
            CurrentProduct = value.Product;
            CurrentContent = value.Content;
        }
    }
}
