using UserNotifications;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst.Services;

/// <summary>
/// Note: We need an implementation class that extends UNUserNotificationCenterDelegate 
/// to handle notification callbacks when the app is in the foreground.
/// </summary>
public class AppUNUserNotificationCenterDelegate : UNUserNotificationCenterDelegate
{
    /// <summary>
    /// Taps on delivered notifications are accepted and ignored; the system is told they are handled.
    /// </summary>
    public override void DidReceiveNotificationResponse(UNUserNotificationCenter center, UNNotificationResponse response, Action completionHandler)
    {
        completionHandler();
    }

    /// <summary>
    /// Runs when a notification arrives while the app is in the foreground; passing badge, sound
    /// and alert makes it show as it would in the background.
    /// </summary>
    public override void WillPresentNotification(UNUserNotificationCenter center, UNNotification notification, Action<UNNotificationPresentationOptions> completionHandler)
    {
        completionHandler(UNNotificationPresentationOptions.Badge | UNNotificationPresentationOptions.Sound | UNNotificationPresentationOptions.Alert);
    }
}
