/*
 * Starts the Mac Catalyst app from the shared MAUI setup and wires up remote push notifications.
 * On launch, when the push service reports support, it asks for alert, badge and sound permission;
 * only a grant with no error leads to registering for remote notifications and installing the
 * notification-center delegate. The system then calls back with a device token, which is stored
 * hex-encoded before the device is registered, or with an error, which goes to the exception
 * handler.
 */
namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

using Foundation;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Platforms.MacCatalyst.Services;
using UIKit;
using UserNotifications;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	// Kept for the app's life: CoreGraphics holds its reconfiguration callback.
	ScreenCaptureService screenCaptureService;

	protected override MauiApp CreateMauiApp()
	{
		return MauiProgram.CreateMauiApp();
	}

	[Export("application:didFinishLaunchingWithOptions:")]
	public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
	{
		if (this.PushNotificationService.NotificationsSupported)
		{
			UNUserNotificationCenter.Current.RequestAuthorization(UNAuthorizationOptions.Alert | UNAuthorizationOptions.Badge | UNAuthorizationOptions.Sound, delegate(bool granted, NSError error)
			{
				if (granted && error == null)
				{
					// UIKit registration calls belong on the main thread, and the authorization
					// callback is not guaranteed to run there.
					MainThread.BeginInvokeOnMainThread(delegate
					{
						UIApplication.SharedApplication.RegisterForRemoteNotifications();
						UNUserNotificationCenter.Current.Delegate = new AppUNUserNotificationCenterDelegate();
					});
				}
			});
		}
		screenCaptureService = new ScreenCaptureService();
		return base.FinishedLaunching(application, launchOptions);
	}

	[Export("application:didRegisterForRemoteNotificationsWithDeviceToken:")]
	public async void RegisteredForRemoteNotifications(UIApplication application, NSData deviceToken)
	{
		try
		{
			this.PushNotificationService.Token = deviceToken.ToHexString();
			await this.PushNotificationService.RegisterDevice(default(CancellationToken));
		}
		catch (Exception exception)
		{
			IPlatformApplication.Current.Services.GetRequiredService<IExceptionHandler>().Handle(exception);
		}
	}

	[Export("application:didFailToRegisterForRemoteNotificationsWithError:")]
	public void FailedToRegisterForRemoteNotifications(UIApplication application, NSError error)
	{
		// The NSError is wrapped so the handler receives a .NET exception carrying the native
		// description.
		IPlatformApplication.Current.Services.GetRequiredService<IExceptionHandler>().Handle(new InvalidOperationException(error.Description.ToString()));
	}

	/// <summary>
	/// Resolved from the container on every access rather than cached in a field.
	/// </summary>
	private IPushNotificationService PushNotificationService
	{
		get
		{
			return IPlatformApplication.Current.Services.GetRequiredService<IPushNotificationService>();
		}
	}
}
