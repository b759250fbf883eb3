/*
 * Checks device-level services of a started host app: the stored device id, display counting, the
 * picker's file scan, the update alert, persisted versus session storage, and telemetry stamping.
 * Where a value must survive a restart, the test calls TestApp.Start a second time on the same
 * data folder, so only what was written under that folder carries over. Process-wide state is
 * swapped in and restored in finally blocks so that later tests see the defaults. That state
 * covers Console output, the display stub, picked paths and environment variables.
 */
using App.VideoPlayback;
using CoreGraphicsStub;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Options;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Resources;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Tests;

public class DeviceAndFilesTests
{
    [Fact]
    public async Task DeviceIdIsKeptAcrossARestartOnTheSameDataFolder()
    {
        var folder = TestApp.NewFolder();
        var first = await TestApp.Start(folder).Service<IBitDeviceCoordinator>().GetDeviceId();
        Assert.True(Guid.TryParse(first, out _));
        // The id is also stored under the ObroZaDeviceId preference, and the second start on the
        // same folder must return that same value.
        Assert.Equal(first, Preferences.Get("ObroZaDeviceId", ""));

        var again = TestApp.Start(folder);
        Assert.Equal(first, await again.Service<IBitDeviceCoordinator>().GetDeviceId());
        // After the restart the same id is exposed through AppConstants.DeviceKey as well.
        Assert.Equal(first, AppConstants.DeviceKey);
    }

    [Fact]
    public async Task TwoDisplaysAreCountedAndTheMirroredOneIsReportedOnReconfiguration()
    {
        var app = TestApp.Start();
        var screen = app.Service<IScreenService>();
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured because the display reconfiguration messages can only be
        // observed there.
        Console.SetOut(output);
        try
        {
            // The stub is switched to two displays; the finally block calls the same method with 1
            // to restore a single display.
            CoreGraphicsHost.SetDisplays(2, 0, 1);
            Assert.Equal(2, await app.Service<IBitDeviceCoordinator>().GetActiveScreens());
        }
        finally
        {
            Console.SetOut(console);
            CoreGraphicsHost.SetDisplays(1);
            // KeepAlive keeps the resolved screen service from being collected before this point,
            // while the display changes are being made.
            GC.KeepAlive(screen);
        }
        var text = output.ToString();
        Assert.Contains("Display configuration changed", text);
        Assert.Contains("Display 2 is mirrored by screen: 1", text);
        Assert.Contains("Display: 1 is not mirrored.", text);
    }

    [Fact]
    public async Task FolderScanKeepsAllowedExtensionsHonoursRecursionAndMaxFiles()
    {
        var app = TestApp.Start();
        var folder = TestApp.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // Seven files, one of them in a subfolder; the scan must drop e.txt and f.mp4.
        foreach (var name in new[] { "a.rio", "b.csv", "c.pdf", "d.webp", "e.txt", "f.mp4", "sub/g.jpg" })
            File.WriteAllText(Path.Combine(folder, name), "x");
        var picker = app.Service<IFilePickerService>();
        // PickedPaths is what the picker returns as the user's choice, here the folder to scan.
        HostPlatform.PickedPaths = [folder];

        async Task<string[]> Scan(bool recursive, int max = 9999) =>
            (await picker.GetFilesFromFolderAsync(recursive, max)).Select(f => Path.GetRelativePath(folder, f.FilePath)).Order().ToArray();

        Assert.Equal(["a.rio", "b.csv", "c.pdf", "d.webp", Path.Combine("sub", "g.jpg")], await Scan(true));
        Assert.Equal(["a.rio", "b.csv", "c.pdf", "d.webp"], await Scan(false));
        // A maximum of 2 caps the result at two files even though five qualify.
        Assert.Equal(2, (await Scan(true, 2)).Length);

        var pdf = Path.Combine(folder, "c.pdf");
        HostPlatform.PickedPaths = [pdf];
        Assert.Equal(pdf, (await picker.GetFileAsync()).FilePath);
        await picker.OpenLocalPdf(pdf);
        // Opening a local PDF hands the path to the host, which records it in Opened.
        Assert.Contains(pdf, HostPlatform.Opened);
    }

    [Fact]
    public async Task UpdateAdviceIsShownOnceForANewerStoreVersion()
    {
        await Task.Delay(3500); // earlier tests' apps finish their own update checks first
        // The variable reports a store version far above the app's own, so the check must find an
        // update.
        Environment.SetEnvironmentVariable("APPSTORE_LATEST_VERSION", "999.0");
        try
        {
            var folder = TestApp.NewFolder();
            var app = TestApp.Start(folder);
            // Polls up to 100 times every 100 ms, about 10 s, until the first alert appears.
            for (var i = 0; i < 100 && app.Alerts.Count == 0; i++) await Task.Delay(100);
            // Alerts are kept as "title | message", and only the title part is compared.
            Assert.Equal([AppStrings.NewVersionIsAvailable], app.Alerts.Select(a => a.Split(" | ")[0]));

            var again = TestApp.Start(folder);
            // The second start on the same folder waits just as long and must show nothing,
            // because the advice has already been shown once.
            await Task.Delay(3500);
            Assert.Empty(again.Alerts);
        }
        finally
        {
            // Clearing the variable keeps the inflated version from reaching later tests.
            Environment.SetEnvironmentVariable("APPSTORE_LATEST_VERSION", null);
        }
    }

    [Fact]
    public async Task PersistedValueWinsAndSessionValuesDoNotSurviveARestart()
    {
        var folder = TestApp.NewFolder();
        var storage = TestApp.Start(folder).Service<IStorageService>();
        // The same key is set first as a session value and then as a persisted one, and the
        // persisted value must win on read.
        await storage.SetItem("k", "session", false);
        await storage.SetItem("k", "saved", true);
        await storage.SetItem("only", "session", false);
        Assert.Equal("saved", await storage.GetItem("k"));
        Assert.Equal("session", await storage.GetItem("only"));

        var restarted = TestApp.Start(folder).Service<IStorageService>();
        Assert.Equal("saved", await restarted.GetItem("k"));
        // After a restart only persisted values remain; the session-only key reads as null.
        Assert.Null(await restarted.GetItem("only"));
        // Removing the key through the first instance also clears the persisted value.
        await storage.RemoveItem("k");
        Assert.Null(await storage.GetItem("k"));
    }

    [Fact]
    public void TelemetryInitializerStampsSessionAndDevice()
    {
        var app = TestApp.Start();
        var configuration = app.Service<IOptions<TelemetryConfiguration>>().Value;
        Assert.Single(configuration.TelemetryInitializers.OfType<MauiTelemetryInitializer>());
        var client = new TelemetryClient(configuration);
        // Both events go through the same client and must receive the same non-empty session id.
        EventTelemetry first = new("a"), second = new("b");
        client.Initialize(first);
        client.Initialize(second);

        Assert.False(string.IsNullOrEmpty(first.Context.Session.Id));
        Assert.Equal(first.Context.Session.Id, second.Context.Session.Id);
        Assert.Equal("MacCatalyst", first.Context.Device.OperatingSystem);
        Assert.Equal("Mac", first.Context.Device.Model);
        Assert.Equal(AppInfo.Current.VersionString, first.Context.Component.Version);
    }
}
