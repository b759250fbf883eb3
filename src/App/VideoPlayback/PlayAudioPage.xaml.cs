/*
 * Plays audio while a one-second dispatcher timer meters listening time against the view model's
 * tracking model. A tick counts only while the player is playing. Every 30 counted seconds the
 * debit totals grow and the balances are checked, and when one runs out playback stops and the
 * page is removed. Every 360 seconds analytics are saved. Unloading stops the player and timer and
 * tells the view model.
 */
using ObroZa.Client.Maui.PageModels;
using System;
using CommunityToolkit.Mvvm.Input;

namespace App.VideoPlayback;

public partial class PlayAudioPage : ContentPage
{
	private int _playbackCounter;
	private long _positionInSeconds;
	private IDispatcherTimer _clock;

	private readonly IRelayCommand _pauseCommand;

	public IRelayCommand RelayCommand => _pauseCommand;

	public PlayAudioPage(PlayVideoPageModel viewModel)
	{
		BindingContext = viewModel;
		InitializeComponent();
		BuildAndStartClock();
	}

	public PlayVideoPageModel ViewModel => (PlayVideoPageModel)BindingContext;

	private void BuildAndStartClock()
	{
		_clock = Application.Current.Dispatcher.CreateTimer();
		_clock.Interval = TimeSpan.FromMilliseconds(1000);
		_clock.Tick += (sender, e) => {

			// Paused or buffering seconds are not counted, so _playbackCounter holds seconds
			// actually played.
			if (mediaPlayerPlayAudio.CurrentState == CommunityToolkit.Maui.Core.Primitives.MediaElementState.Playing)
			{
				_positionInSeconds = (long)mediaPlayerPlayAudio.Position.TotalSeconds;
				_playbackCounter++;

				if (_playbackCounter % 30 == 0)
				{
					if(ViewModel.ContentValidationTrackingModel.EWatchTimeType == ObroZa.Shared.Enums.Security.EWatchTimeType.Debit1X)
					{
						ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;

						ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += 30;

						ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += 30;

					}
					else
					{
						// Other watch-time types scale the debit by playback speed: at speed 1.5,
						// 30 × 1.5 gives 45 seconds; Convert.ToInt32 rounds halves to even, so
						// speed 1.25 gives 38.
						var debitSeconds = Convert.ToInt32(30 * mediaPlayerPlayAudio.Speed);

						ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails += debitSeconds;

						ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog += debitSeconds;

						ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct += debitSeconds;
					}

					// The per-product limit applies only when some product credit exists;
					// returning here also skips the 360-second save below.
					if (ViewModel.ContentValidationTrackingModel.WatchTimeInHoursCreditForProduct > 0 && ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProduct <= 0)
					{
						mediaPlayerPlayAudio.Pause();
						Application.Current.MainPage.DisplayAlert(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductTitle, ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceForProductMessage, "Ok");

						MainThread.BeginInvokeOnMainThread(() =>
						{
							mediaPlayerPlayAudio.Stop();
							mediaPlayerPlayAudio.Source = "";
							_clock.Stop();
							Navigation.RemovePage(this);
						});

						return;
					}

					if (ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotal <= 0)
					{
						mediaPlayerPlayAudio.Pause();
						Application.Current.MainPage.DisplayAlert(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalTitle, ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsBalanceTotalMessage, "Ok");

						MainThread.BeginInvokeOnMainThread(() =>
						{
							mediaPlayerPlayAudio.Stop();
							Navigation.RemovePage(this);
							_clock.Stop();
						});

						return;
					}
				}

				// Because 360 is a multiple of 30, the balance checks run first on that tick and
				// can return before this save.
				if (_playbackCounter % 360 == 0)
				{
					ViewModel.SaveAnalyticsDetailsAfter360SecondsInterval(ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitFromAnalyticsDetails);
				}
			}
		};

		_clock.Start();
	}

	/// <summary>
	/// Stops the audio before the default back handling so it does not keep playing.
	/// </summary>
	protected override bool OnBackButtonPressed()
	{
		mediaPlayerPlayAudio.Stop();

		return base.OnBackButtonPressed();
	}

	private void ContentPage_Unloaded(object sender, EventArgs e)
	{
		mediaPlayerPlayAudio.Stop();
		_clock.Stop();
		ViewModel.OnPageDisappearing();

		// Disconnecting the handler releases the native player view once playback and the timer
		// are stopped.
		var handler = mediaPlayerPlayAudio.Handler;
		if (handler is null) return;

		handler.DisconnectHandler();
	}
}
