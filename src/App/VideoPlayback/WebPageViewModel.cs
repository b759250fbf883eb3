/*
 * Backs a page that shows HTML content in a WebView. Assigning PageRequest runs
 * OnPageRequestChanged, which rejects expired products, loads or creates analytics records, and
 * computes an open balance. Only if opens remain does it set Source to the content URI and save
 * the updated analytics and a new log entry. Commands pass navigation through to the WebView, open
 * Source in an outside app, and close the page by clearing Source, closing the container service
 * and popping navigation. The injected services are used both by the change handler and by the
 * commands.
 */
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;

namespace App.VideoPlayback;
public partial class WebPageViewModel : ObservableObject
{
    [AutoInject] private IExceptionHandler exceptionHandler = default!;
    /// <summary>
    /// Only assigning the generated PageRequest property runs OnPageRequestChanged; writing this
    /// field directly skips every check and save.
    /// </summary>
    [ObservableProperty] private ShowPageRequest pageRequest;
    [ObservableProperty]
    public string source;
    [ObservableProperty]
    public bool isBusy;


    [AutoInject] private IBitDeviceCoordinator deviceService = default!;
    [AutoInject] private IStorageService storageService = default!;
    [AutoInject] private IContainerService containerService = default!;
    [AutoInject] private IDataService dataService = default!;
    [AutoInject] private IFilePlayerService filePlayerService = default!;
    /// <summary>
    /// Built fresh by each accepted page request from the serial key opens and the analytics
    /// counters; its OpensBalanceTotal decides whether the content is shown.
    /// </summary>
    private ContentValidationTrackingModel contentValidationTrackingModel;
    private Analytics21 analytics21;
    private AnalyticsLog21 analyticsLog21;
    private AnalyticsDetails21 analyticsDetails;

    public ContentValidationTrackingModel ValidationTracking { get => contentValidationTrackingModel; set => contentValidationTrackingModel = value; }
    public Analytics21 Analytics { get => analytics21; set => analytics21 = value; }
    public AnalyticsLog21 AnalyticsLog { get => analyticsLog21; set => analyticsLog21 = value; }
    public AnalyticsDetails21 AnalyticsDetails { get => analyticsDetails; set => analyticsDetails = value; }

    private ICommand navigatingCommand = default!;

    public ICommand CurrentCommand
    {
        get => navigatingCommand;
        private set => navigatingCommand = value;
    }

    /// <summary>
    /// CloseAsync does not call this, so the file player is closed only when a caller invokes it.
    /// </summary>
    public async Task ClosePlayerAsync()
    {
        await filePlayerService.CloseAsync();
    }

    [RelayCommand]
    async void Navigated(WebNavigatedEventArgs obj)
    {
        try
        {
            this.IsBusy = false;
            if (obj.Result != WebNavigationResult.Success)
            {
                await Application.Current.MainPage.DisplayAlert(StringTable.Lookup(29360), obj.Result.ToString(), StringTable.Lookup(29314));
            }
        }
        catch (Exception)
        {
        }
    }

    [RelayCommand]
    void GoBack(WebView webView)
    {
        // Checking CanGoBack first means a WebView with no history is left alone.
        if (webView.CanGoBack)
            webView.GoBack();
    }

    [RelayCommand]
    void GoForward(WebView webView)
    {
        // Same guard as GoBack, using the forward history.
        if (webView.CanGoForward)
            webView.GoForward();
    }

    [RelayCommand]
    void Reload(WebView webView)
    {
        webView.Reload();
    }

    [RelayCommand]
    private async void OpenExternally()
    {
        try
        {
            // An empty or malformed Source makes OpenAsync throw, and the catch below absorbs it.
            await Launcher.OpenAsync(Source);
        }
        catch (Exception)
        {
        }
    }

    [RelayCommand]
    public async Task CloseAsync()
    {
        // Source is cleared before the container closes and the page is popped.
        this.Source = string.Empty;
        containerService.Close(false);

        // The null-forgiving operators assume an application and a main page exist; if either is
        // null, this line throws.
        await Microsoft.Maui.Controls.Application.Current!.MainPage!.Navigation.PopAsync();
    }

    /// <summary>
    /// Runs whenever PageRequest gets a new value. A null value skips all checks and statistics,
    /// but SetSecure below still runs. A failed lookup or save goes to the exception handler.
    /// </summary>
    async partial void OnPageRequestChanged(ShowPageRequest value)
    {
        try
        {
            if (value is not null)
            {
                // An expired product returns before any analytics are read or saved. The return
                // also skips the SetSecure call at the end.
                if (value.Product.IsExpired)
                {
                    await Application.Current.MainPage.DisplayAlert("Dein Produkt ist abgelaufen!", $"Bitte verlängere dein Produkt {value.Product.Name} oder schaffe dir eine Neue an", "OK");
                    return;
                }

                // Convert.ToInt32 throws on an id that is not numeric, and the handler at the end
                // receives that exception.
                int localContentId = Convert.ToInt32(value.Content.Id);
                int localProductId = value.Content.ProductId;


                // hole die Product Analytics
                Analytics = await dataService.GetAnalytics21ById(localContentId, localProductId, Convert.ToInt32(await storageService.GetItem(Keys.UserId)), value.Product.Id);

                // wenn kein Productanalytics zuweisen andernfalls den Pprodukt Analytics Datensatz übergeben 
                Analytics ??= new();


                // hole die Contentanalytics
                AnalyticsDetails = await dataService.GetAnalyticsDetailsById(localContentId, localProductId, Convert.ToInt32(await storageService.GetItem(Keys.UserId)), value.Product.Id);


                //wenn kein Contentanalytics zuweisen andernfalls den Contentanalytics Datensatz übergeben 
                if (AnalyticsDetails is null)
                {
                    // A first open creates a detail record with zero opens, an empty SyncId and a
                    // start time of now. The save further down persists it.
                    AnalyticsDetails = new()
                    {
                        SyncId = Guid.Empty,
                        ActivationId = value.Product.Id,
                        ProductId = value.Content.ProductId,
                        ContentId = Convert.ToInt32(value.Content.Id),
                        TenantId = Convert.ToInt32(value.Product.TenantId),
                        UserId = Convert.ToInt32(await storageService.GetItem(Keys.UserId)),
                        OpensDetails = 0,
                        WatchTimeInSecondsDetails = 0,
                        StartDateTimeDetails = DateTimeOffset.Now
                    };
                }








                bool isDesktop = await deviceService.IsRunningOnLaptop();
                var executionType = isDesktop ? "Installation" : "Online";

                // The log entry records device details and a start time. It is saved only if the
                // open balance check below passes.
                var analyticsLog = new AnalyticsLog21();


                analyticsLog.SyncId = Guid.Empty;
                analyticsLog.ProductId = value.Content.ProductId;
                analyticsLog.ContentId = Convert.ToInt32(value.Content.Id);
                analyticsLog.ContentKey = value.Content.ContentKey;
                analyticsLog.ActivationId = value.Product.Id;
                analyticsLog.UserId = Convert.ToInt32(await storageService.GetItem(Keys.UserId));
                analyticsLog.TenantId = Convert.ToInt32(value.Product.TenantId);
                analyticsLog.StartedAt = DateTimeOffset.Now;
                analyticsLog.Sync = false;


                analyticsLog.DeviceName = DeviceInfo.Name;
                analyticsLog.DeviceType = DeviceInfo.Platform.ToString();
                analyticsLog.DeviceIdeom = DeviceInfo.Idiom.ToString();
                analyticsLog.PublicIpAddress = StringTable.Lookup(29350);
                AnalyticsLog = analyticsLog;

                // When OpensBalanceTotal is zero or less, the model's own title and message are
                // shown and the method returns. Source then stays unset, and neither the detail
                // record nor the log is saved.
                ValidationTracking = new ContentValidationTrackingModel(Convert.ToInt32(value.Product.SerialKeyOpens), Analytics.AdditionalOpens, Analytics.ConsumedOpens, AnalyticsDetails.OpensDetails);
                if (ValidationTracking.OpensBalanceTotal <= 0)
                {
                    await Application.Current.MainPage.DisplayAlert(ValidationTracking.OpensBalanceTotalTitle, ValidationTracking.OpensBalanceTotalMessage, "OK");
                    return;
                }
                // Source is set before the saves, so the content shows even if a later save
                // throws.
                this.Source = await filePlayerService.GetHtmlUri(value.FilePath, containerService);
                // An open is counted only after GetHtmlUri returns, so a failing URI lookup
                // records no open.
                AnalyticsDetails.OpensDetails += 1;
                AnalyticsDetails.EndDateTimeDetails = DateTimeOffset.Now;
                await dataService.SaveAnalyticsDetails(AnalyticsDetails);


                // EndedAt is stamped right after setup, so the log's time span covers loading the
                // content, not how long it is viewed.
                AnalyticsLog.EndedAt = DateTimeOffset.Now;
                await dataService.SaveAnalyticsLog(AnalyticsLog);
            }


            // Reached for a null request and for a completed open, but not after either early
            // return or an exception.
            await deviceService.SetSecure(string.Empty);
        }
        catch (Exception ex)
        {
            exceptionHandler.Handle(ex);
        }
    }
}
