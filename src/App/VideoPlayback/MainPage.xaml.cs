/*
 * A MAUI page that subscribes to pub/sub messages and answers each one by building and pushing
 * another page, or by turning screen capture protection on or off. Each handler casts the payload
 * to the type it expects, resolves the target page or page model from the service provider, hands
 * it the request and then pushes it onto this page's navigation stack. When the page appears it
 * applies a light or dark theme and, after a short delay, may ask the user once per app version to
 * update from the store.
 */
using Maui.AppStores;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Dtos.RioExam;
using ObroZa.Shared.Resources;
using ObroZa.Shared.Services.Contracts;

namespace App.VideoPlayback
{
    public partial class MainPage : ContentPage
    {
        private readonly IStorageService _storageService;
        private readonly IExceptionHandler _exceptionHandler;
        private readonly IBitDeviceCoordinator _deviceCoordinator;
        /// <summary>
        /// Switched on or off only through the handler registered last in the constructor.
        /// </summary>
        private IScreenSecurity _screenSecurity;

        public MainPage(IExceptionHandler exceptionHandler, IBitDeviceCoordinator deviceCoordinator, IPubSubService pubSubService, IStorageService storageService, IScreenSecurity screenSecurity, IServiceProvider serviceProvider)
        {
            _exceptionHandler = exceptionHandler;
            _deviceCoordinator = deviceCoordinator;
            _storageService = storageService;
            _screenSecurity = screenSecurity;

            InitializeComponent();

            // Writes a static value on AppConstants, so it is set again each time a MainPage is
            // constructed.
            AppConstants.Platform = StringTable.Lookup(25315);

            pubSubService.Subscribe(StringTable.Lookup(25318), async (payload) =>
            {
                // A payload of any other type throws InvalidCastException here. The same holds for
                // every handler below.
                var pageRequest = (ShowPageRequest)payload;
                var page = serviceProvider.GetRequiredService<PlayVideoPage>();
                // The request is set before the push, so the page already holds it when it is
                // shown.
                page.ViewModel.PageRequest = pageRequest;
                await Navigation.PushAsync(page);
            });

            pubSubService.Subscribe(StringTable.Lookup(25137), async (payload) =>
            {
                var examDetails = (ActiveExamDetailsDto)payload;
                var activeExamPage = serviceProvider.GetRequiredService<McqWebPage>();
                activeExamPage.ViewModel.ExamDetails = examDetails;
                await Navigation.PushAsync(activeExamPage);
            });

            pubSubService.Subscribe(StringTable.Lookup(25410), async (payload) =>
            {
                var pageRequest = (ShowPageRequest)payload;
                var page = serviceProvider.GetRequiredService<PlayAudioPage>();
                page.ViewModel.PageRequest = pageRequest;
                await Navigation.PushAsync(page);
            });

            pubSubService.Subscribe(StringTable.Lookup(25286), async (payload) =>
            {
                var pageRequest = (ShowPageRequest)payload;
                var page = serviceProvider.GetRequiredService<ShowHtmlPage>();
                page.ViewModel.PageRequest = pageRequest;
                await Navigation.PushAsync(page);
            });

            pubSubService.Subscribe(StringTable.Lookup(25108), async (payload) =>
            {
                var pageRequest = (ShowPageRequest)payload;
                // This page is built directly from the request and the storage service instead of
                // being resolved from the container.
                var page = new ZoomMeetingPage(pageRequest, storageService);
                await Navigation.PushAsync(page);
            });

            pubSubService.Subscribe(StringTable.Lookup(25100), async (payload) =>
            {
                var pageRequest = (ShowPageRequest)payload;
                var page = serviceProvider.GetRequiredService<PlayVodPage>();
                page.PageModel.PageRequest = pageRequest;
                // The page is pushed only when ShowVoD returns a non-empty URL. On a null or empty
                // result the resolved page is dropped without any message.
                var url = await page.PageModel.ShowVoD();
                if (!string.IsNullOrEmpty(url))
                    await Navigation.PushAsync(page);
            });

            pubSubService.Subscribe(StringTable.Lookup(25335), async (payload) =>
            {
                var meetingRequest = (ZoomMeetingRequest)payload;
                var zoomPageModel = serviceProvider.GetRequiredService<ZoomPageModel>();
                zoomPageModel.MeetingRequest = meetingRequest;

                var page = new ZoomPage(zoomPageModel);
                await Navigation.PushAsync(page);
            });

            // The payload is cast to bool. True turns protection on and false turns it off.
            pubSubService.Subscribe(StringTable.Lookup(25095), async (payload) => await ActivateScreenSecurity((bool)payload));
        }

        /// <summary>
        /// Because this method is async void, no caller can await it, so exceptions from the theme
        /// or update steps are caught here and passed to the exception handler. The theme is
        /// applied first, so the update check's delay does not hold it back.
        /// </summary>
        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                await _deviceCoordinator.ApplyTheme(AppInfo.Current.RequestedTheme == AppTheme.Dark);
                await AdviseUpdate();
            }
            catch (Exception ex)
            {
                _exceptionHandler.Handle(ex);
            }
        }

        private async Task AdviseUpdate()
        {
            // The store is not queried until three seconds after the page appears.
            await Task.Delay(TimeSpan.FromSeconds(3));

            var isLastUpdate = await AppStoreInfo.Current.IsUsingLatestVersionAsync();
            if (isLastUpdate) return;

            // The key combines the current app version with a fixed suffix, so the flag is kept
            // per version and the advice can appear again after an update.
            var isAdviseShown = await _storageService.GetItem($"{AppInfo.Version}{StringTable.Lookup(25357)}");
            if (isAdviseShown == StringTable.Lookup(25579)) return;

            // The flag is saved before the alert is shown. The prompt therefore appears at most
            // once per version, even if the user declines.
            await _storageService.SetItem($"{AppInfo.Version}{StringTable.Lookup(25357)}", StringTable.Lookup(25579), true);

            var isExecute = await DisplayAlert(AppStrings.NewVersionIsAvailable, AppStrings.UpdateToNewVersion, AppStrings.Yes, AppStrings.No);
            if (!isExecute) return;

            await AppStoreInfo.Current.OpenApplicationInStoreAsync();
        }

        /// <summary>
        /// Runs synchronously despite the async signature and returns an already completed task.
        /// </summary>
        private async Task ActivateScreenSecurity(bool activate)
        {
            if (activate)
                _screenSecurity.ActivateScreenSecurityProtection();
            else
                _screenSecurity.DeactivateScreenSecurityProtection();
        }

    }

}
