/*
 * Plays a video and meters watch time against the viewer's balances. A one-second dispatcher
 * timer, started in the constructor, counts the ticks on which the player is Playing. Every 30
 * such ticks it adds debited seconds to three counters on the page model's tracking model, and it
 * stops playback and removes the page when a balance reaches zero. Every 360 such ticks it saves
 * analytics details in the background. When the page disappears the counters are written to local
 * analytics records, and screen capture protection follows the page's visibility.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Mvvm.Input;
using Plugin.Maui.ScreenSecurity;
using ObroZa.Client.Maui.PageModels;

namespace App.VideoPlayback;

public partial class PlayVodPage : ContentPage
{
	/// <summary>
	/// Counts only the ticks on which the player was Playing, so paused time does not move the 30-
	/// and 360-tick checkpoints.
	/// </summary>
	int playbackCounter = 0;
	long positionInSeconds = 0;

	/// <summary>
	/// Set by StartTimer; stopped when the page unloads.
	/// </summary>
	IDispatcherTimer timer;
	IScreenSecurity _screenSecurity;
	
	public PlayVodPageModel PageModel => (PlayVodPageModel)BindingContext;
	readonly IRelayCommand playerHandlerCommand;
	
	public IRelayCommand ExitCommand => playerHandlerCommand;
	public PlayVodPage(IScreenSecurity screenSecurity, PlayVodPageModel vm)
	{
		InitializeComponent();

		BindingContext = vm;

		_screenSecurity = screenSecurity;

		// BindingContext must be set before this, because every tick reads PageModel; the timer
		// then runs until unload or until a balance runs out.
		StartTimer();
	}

	void StartTimer()
	{
		timer = Application.Current.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000);

        timer.Tick += (sender, e) =>
        {
            if (Player.CurrentState == MediaElementState.Playing)
            {
				//If the CurrentState is Playing, get the time from the player & SAVE it to a variable, so that we 
				//don't have to get the time Position other 
				positionInSeconds = (long)Player.Position.TotalSeconds;

				playbackCounter++;
				
				if(playbackCounter % 30 == 0)
				{
					if(PageModel.ContentValidationTrackingModel.EWatchTimeType == ObroZa.Shared.Enums.Security.EWatchTimeType.Debit1X)
					{
						PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += 30;
						PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;
						PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += 30;
					}					
					else
					{
						// For other watch-time types the 30 seconds are scaled by playback speed:
						// speed 1.5 gives 45, and speed 1.25 gives 37.5, which Convert.ToInt32
						// rounds to the even 38.
						var debitSeconds = Convert.ToInt32(30.0 * Player.Speed);

						//DEBIT o AnalyticsLog
						PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += debitSeconds;
						//DEBIT o AnalyticsDetails
						PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += debitSeconds;


						//Part/Weightage for 30 Seconds & FINAL Debit
						PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct = PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct + debitSeconds;
					}
					


					// The product balance is checked only when the product has credit hours, and
					// the total balance is checked otherwise. Either path pauses at once, shows
					// the alert without awaiting it, queues the teardown on the main thread, and
					// returns so that this tick skips the 360-tick save.
					if (PageModel.ContentValidationTrackingModel.WatchTimeInHoursCreditForProduct > 0 && PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProduct <= 0)
					{
						Player.Pause();
						Application.Current.MainPage.DisplayAlert(
							PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductTitle,
							PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductMessage,
							"Ok");
						
						MainThread.BeginInvokeOnMainThread(() =>
						{
							this.Player.Stop();
							timer.Stop();
							Player.Source = "";
							Navigation.RemovePage(this);
						});
						return;
					}
					else if (PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
					{
						Player.Pause();
						Application.Current.MainPage.DisplayAlert(
							PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalTitle,
							PageModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage,
							"Ok");
						
						MainThread.BeginInvokeOnMainThread(() =>
						{
							this.Player.Stop();
							timer.Stop();
							Navigation.RemovePage(this);
						});
						return;
					}
				}


				// Because 360 is a multiple of 30, this runs on a debit tick after the debit and
				// sends the running details total; the save task is not awaited, so the tick does
				// not wait for it.
				if(playbackCounter % 360 == 0)
				{
					Task.Run(async () =>
					{
						// Database target method 
						await PageModel.SaveAnalyticsDetailsAfter360SecondsInterval(PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails);
					});
				}
            }
        };

		timer.Start();
	}
	
	protected override void OnAppearing()
	{
		base.OnAppearing();
		
		// How to enable screen capture protection on your .Net MAUI project in 1 minute
		_screenSecurity.ActivateScreenSecurityProtection();
	}

	protected override bool OnBackButtonPressed()
	{
		Player.Stop();
		return base.OnBackButtonPressed();

	}

	protected override void OnSizeAllocated(double width, double height)
	{
		base.OnSizeAllocated(width, height);

		this.AbortAnimation("VideoPlayer.HeightRequest");
		Player.ShouldShowPlaybackControls = true;
	}

	void OnPageUnloaded(object? sender, EventArgs e)
	{
		Player.Stop();
		timer.Stop();
		Player.Handler?.DisconnectHandler();
	}

	void MediaStateChanged(object? sender, MediaStateChangedEventArgs e)
	{
		if(e.PreviousState != e.NewState)
		{
			// The state is forwarded only when it actually changed.
			PageModel.MediaElementState = e.NewState;
		}
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();

		_screenSecurity.DeactivateScreenSecurityProtection();

		// A session is recorded only if at least 30 seconds were debited to the log counter since
		// it was last reset. Only the log counter is reset afterwards, so a later save writes the
		// cumulative details total again and increments OpensDetails once more.
		if (PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog >= 30)
		{
			#region ANALYTICDETAILS HISTORICAL
			PageModel.AnalyticsDetails21.OpensDetails = PageModel.AnalyticsDetails21.OpensDetails + 1;
			PageModel.AnalyticsDetails21.WatchTimeInSecondsDetails = PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails;
			PageModel.AnalyticsDetails21.EndDateTimeDetails = DateTimeOffset.Now;
			PageModel._localDataService.SaveAnalyticsDetails(PageModel.AnalyticsDetails21);
			#endregion ANALYTICDETAILS HISTORICAL

			#region ANALYTICLOG HISTORICAL
			//Save AnalyticsLog Data
			PageModel.AnalyticsLog21.WatchDurationInSeconds = PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog;
			PageModel.AnalyticsLog21.EndedAt = DateTimeOffset.Now;
			PageModel._localDataService.SaveAnalyticsLog(PageModel.AnalyticsLog21);
			PageModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog = 0;
			#endregion ANALYTICLOG HISTORICAL
		}
	}

}
