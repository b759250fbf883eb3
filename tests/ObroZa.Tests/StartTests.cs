using App.VideoPlayback;
using ObroZa.Shared.Dtos;
using Plugin.Maui.ScreenSecurity;

namespace ObroZa.Tests;

public class StartTests
{
    [Fact]
    public async Task StartShowsTheMainPageWithTheDeviceKeyAndDownloadsFolder()
    {
        var app = TestApp.Start();
        await app.Settle();

        Assert.IsType<MainPage2>(app.Top);
        Assert.Single(app.Navigation.Navigation.NavigationStack);
        Assert.True(Guid.TryParse(AppConstants.DeviceKey, out _));
        Assert.Equal(Path.Combine(FileSystem.AppDataDirectory, "Downloads"), AppConstants.DownloadsFolder);
    }

    [Fact]
    public async Task ScreenSecurityMessageTurnsProtectionOnThenOff()
    {
        var app = TestApp.Start();
        var security = app.Service<IScreenSecurity>();

        await app.Publish(StringTable.Lookup(25095), true);
        Assert.True(security.IsProtectionEnabled);
        await app.Publish(StringTable.Lookup(25095), false);
        Assert.False(security.IsProtectionEnabled);
    }
}
