/*
 * Typed HTTP clients for two API calls. ContentController posts a Vod as JSON and reads back the
 * stream link, and PushNotificationController posts a device installation and reads nothing back.
 * Both use the HttpClient they are given, so the base address and the headers come from how that
 * client was set up.
 */
using System.Net.Http.Json;
using ObroZa.Shared.Dtos.Content;
using ObroZa.Shared.Dtos.PushNotification;

namespace ObroZa.Client.Core.Controllers
{
    public interface IContentController
    {
        /// <summary>
        /// The stream link of a content of an activation on this device.
        /// </summary>
        Task<string> Retrieve2(Vod vod);
    }

    public class ContentController(HttpClient httpClient) : IContentController
    {
        public async Task<string> Retrieve2(Vod vod)
        {
            var response = await httpClient.PostAsJsonAsync("api/Content/Retrieve2", vod);
            response.EnsureSuccessStatusCode();
            // EnsureSuccessStatusCode above throws on a non-success status. The body must be a
            // JSON string, and a JSON null yields null despite the non-nullable return type.
            return await response.Content.ReadFromJsonAsync<string>();
        }
    }
}

namespace ObroZa.Client.Core.Controllers.PushNotification
{
    public interface IPushNotificationController
    {
        Task RegisterDevice(DeviceInstallationDto deviceInstallation, CancellationToken cancellationToken);
    }

    public class PushNotificationController(HttpClient httpClient) : IPushNotificationController
    {
        public async Task RegisterDevice(DeviceInstallationDto deviceInstallation, CancellationToken cancellationToken)
        {
            var response = await httpClient.PostAsJsonAsync("api/PushNotification/RegisterDevice", deviceInstallation, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
    }
}
