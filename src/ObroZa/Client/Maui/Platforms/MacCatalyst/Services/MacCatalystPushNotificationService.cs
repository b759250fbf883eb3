/*
 * Supplies Mac Catalyst device details for push notification registration. GetDeviceInstallation
 * pairs the vendor identifier from GetDeviceId with a platform label and uses the current Token as
 * the push channel, so Token must be set first.
 */
using System.Text.Json;
using ObroZa.Client.Core.Controllers.Identity;
using ObroZa.Client.Core.Controllers.PushNotification;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ObroZa.Shared.Dtos.PushNotification;
using UIKit;
using App.VideoPlayback;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst.Services;

/// <summary>
/// Note: This class will override default implementations of the PushNotificationServiceBase class.
/// </summary>
public partial class MacCatalystPushNotificationService : PushNotificationServiceBase
{
    public override bool NotificationsSupported => true;

    public string GetDeviceId()
    {
        return UIDevice.CurrentDevice.IdentifierForVendor.ToString();
    }

    public override async Task<DeviceInstallationDto> GetDeviceInstallation()
    {
        // This class returns true for NotificationsSupported, so the check passes unless a
        // subclass overrides it.
        if (!NotificationsSupported)
            throw new InvalidOperationException(GetNSNotificationsNotSupportedMessage());

        // Null, empty and whitespace-only tokens all throw, since the installation needs a push
        // channel.
        if (string.IsNullOrWhiteSpace(Token))
            throw new InvalidOperationException(StringTable.Lookup(30289));

        var installation = new DeviceInstallationDto
        {
            InstallationId = GetDeviceId(),
            Platform = StringTable.Lookup(30226),
            PushChannel = Token,
        };

        return installation;
    }

    private string GetNSNotificationsNotSupportedMessage()
    {
        // Picks one of two messages depending on whether Token is null.
        if (Token == null)
        {
            return StringTable.Lookup(30662);
        }

        return StringTable.Lookup(30612);
    }
}
