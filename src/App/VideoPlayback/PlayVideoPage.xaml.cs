/*
 * Plays a video under screen-capture protection while metering watch time against the bound page
 * model's tracking balances. A one-second dispatcher timer counts only the ticks during which the
 * player is playing. Every 30 such ticks it adds a debit to three counters on the tracking model,
 * then checks the balances and ends playback if one has run out. Every 360 such ticks it passes
 * the analytics debit total to the page model to be saved. Unloading the video element stops the
 * timer and the player.
 */
namespace App.VideoPlayback
{
    using CommunityToolkit.Maui.Core.Primitives;
    using CommunityToolkit.Maui.Views;
    using CommunityToolkit.Mvvm.Input;


    using Microsoft.Maui.Dispatching;


    using Plugin.Maui.ScreenSecurity;

    using global::ObroZa.Client.Maui.PageModels;


    using ObroZa.Client.Maui.Services;



    public partial class PlayVideoPage : ContentPage
    {
        private IDispatcherTimer dispatchTimer;

        /// <summary>
        /// Counts only ticks seen in the Playing state, so paused or buffering time is never
        /// debited; for example, 30 counted ticks are about 30 seconds of playing.
        /// </summary>
        int playbackCounter = 0;

        long positionInSeconds = 0;

        private IScreenSecurity screenSecurity;

        readonly IRelayCommand backToPreviousPageCommand;
        public IRelayCommand PlaybackCommand => backToPreviousPageCommand;
        public PlayVideoPage(IScreenSecurity screenSecurity, PlayVideoPageModel vm)
        {
            this.InitializeComponent();

            // The timer starts at construction, not in OnAppearing, so it keeps ticking until
            // stopped in Video_Unloaded or when a balance runs out.
            StartTimer();

            this.screenSecurity = screenSecurity;

            this.BindingContext = vm;
        }
        /// <summary>
        /// Screen protection is switched on and off with the page's visibility, so it is only
        /// active while this page is shown.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            screenSecurity.ActivateScreenSecurityProtection();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            screenSecurity.DeactivateScreenSecurityProtection();
        }

        public PlayVideoPageModel ViewModel => (PlayVideoPageModel)BindingContext;


        private void StartTimer()
        {
            dispatchTimer = Microsoft.Maui.Controls.Application.Current.Dispatcher.CreateTimer();
            dispatchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            dispatchTimer.Tick += (sender, e) =>
            {
                if (videoPlayer.CurrentState == MediaElementState.Playing)
                {
                    // Rounding down
                    positionInSeconds = (long)videoPlayer.Position.TotalSeconds;
                    playbackCounter++;

                    // This block runs on every 30th counted tick, and each time it runs the
                    // balances are checked right after the debit.
                    if (playbackCounter % 30 == 0)
                    {
                        // A Debit1X product is debited a flat 30 seconds whatever the playback
                        // speed.
                        if (ViewModel.ContentValidationTrackingModel.EWatchTimeType == ObroZa.Shared.Enums.Security.EWatchTimeType.Debit1X)
                        {
                            ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;
                            ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += 30;
                            ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += 30;
                        }
                        else
                        {
                            // At other watch-time types the debit scales with playback speed and
                            // is rounded by Convert.ToInt32, which rounds halves to even: speed
                            // 1.5 gives 45 seconds, 1.75 gives 52.5, which becomes 52.
                            int debitSeconds = Convert.ToInt32(30 * videoPlayer.Speed);

                            ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += debitSeconds;
                            ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += debitSeconds;
                            ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += debitSeconds;
                        }
                        // This only applies when the product has a credit in hours; a product with
                        // a zero credit skips this check and falls through to the total balance
                        // check.
                        if (ViewModel.ContentValidationTrackingModel.WatchTimeInHoursCreditForProduct > 0 && ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProduct <= 0)
                        {
                            videoPlayer.Pause();
                            _ = Application.Current.MainPage.DisplayAlert(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductTitle, ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductMessage, "OK");
                            // The player is paused at once while the alert is not awaited;
                            // stopping the timer, clearing the source and removing the page are
                            // queued on the main thread.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                videoPlayer.Stop();

                                dispatchTimer.Stop();
                                videoPlayer.Source = "";
                                Navigation.RemovePage(this);
                            });
                            // Returning here skips the 360-tick save as well, so no analytics save
                            // happens on the tick that ends playback.
                            return;
                        }
                        if (ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
                        {
                            videoPlayer.Pause();
                            _ = Application.Current.MainPage.DisplayAlert(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalTitle, ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage, "OK");
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                videoPlayer.Stop();

                                dispatchTimer.Stop();
                                Navigation.RemovePage(this);
                            });
                            return;
                        }
                    }

                    // Since 360 is a multiple of 30, this tick has also just run the debit above,
                    // so the saved value includes that debit.
                    if (playbackCounter % 360 == 0)
                    {
                        ViewModel.SaveAnalyticsDetailsAfter360SecondsInterval(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails);
                    }
                }
            };
            dispatchTimer.Start();
        }

        /// <summary>
        /// Stopping the timer here keeps ticks from reading the player and model after the element
        /// is gone, and disconnecting the handler releases the platform player.
        /// </summary>
        private void Video_Unloaded(object sender, EventArgs e)
        {
            videoPlayer.Stop();
            dispatchTimer.Stop();
            ViewModel.OnPageDisappearing();
            videoPlayer.Handler?.DisconnectHandler();
        }

        protected override bool OnBackButtonPressed()
        {
            // Stopping first halts playback before the base back navigation runs.
            videoPlayer.Stop();

            return base.OnBackButtonPressed();
        }
    }
}
