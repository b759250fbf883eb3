/*
 * Starts the app in a test host and checks three startup paths: the first page and the constants
 * it sets, a published message that switches screen protection, and device push registration sent
 * to a local API server.
 */
using App.VideoPlayback;
using Microsoft.Extensions.Configuration;
using ObroZa.Client.Core.Controllers.PushNotification;
using ObroZa.Shared.Dtos.PushNotification;
using ObroZa.Shared.Dtos;
using Plugin.Maui.ScreenSecurity;

namespace ObroZa.Tests;

public class StartTests
{
    [Fact]
    public async Task StartShowsTheMainPageWithTheDeviceKeyAndDownloadsFolder()
    {
        var app = TestApp.Start();
        // Settle lets pending startup work finish before the navigation stack is inspected.
        await app.Settle();

        Assert.IsType<MainPage>(app.Top);
        Assert.Single(app.Navigation.Navigation.NavigationStack);
        Assert.True(Guid.TryParse(AppConstants.DeviceKey, out _));
        Assert.Equal(Path.Combine(FileSystem.AppDataDirectory, "Downloads"), AppConstants.DownloadsFolder);
    }

    [Fact]
    public async Task ScreenSecurityMessageTurnsProtectionOnThenOff()
    {
        var app = TestApp.Start();
        var security = app.Service<IScreenSecurity>();

        // The same message key carries the on or off value as its payload.
        await app.Publish(StringTable.Lookup(25095), true);
        Assert.True(security.IsProtectionEnabled);
        await app.Publish(StringTable.Lookup(25095), false);
        Assert.False(security.IsProtectionEnabled);
    }

    [Fact]
    public async Task PushRegistrationReachesTheApi()
    {
        var app = TestApp.Start();
        // The server listens on the address the app itself reads from configuration, so the
        // controller's calls reach it.
        using var api = ApiServer.ApiServerHost.Start(app.Service<IConfiguration>()["ApiServerAddress"], Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
        var installation = new DeviceInstallationDto { InstallationId = "mac-1", Platform = "apns", PushChannel = "ab12" };

        await app.Service<IPushNotificationController>().RegisterDevice(installation, default);

        Assert.Equal("ab12", ApiServer.ApiServerHost.Registrations["mac-1"].PushChannel);
        // An installation that has only an id is expected to be turned away by the server, which
        // surfaces as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => app.Service<IPushNotificationController>().RegisterDevice(new DeviceInstallationDto { InstallationId = "mac-2" }, default));
    }
}
