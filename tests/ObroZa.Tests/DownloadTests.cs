/*
 * Drives the download service against a local HttpListener that serves the 256 KiB Data array
 * slowly. The slow serving lets a download be caught part-way and then paused, resumed, stopped or
 * carried across a restart. The static Holder lists are shared by every test: the constructor
 * empties them and Dispose closes the listener and resets the display stub. Started and Until
 * synchronise on the package's received byte count and save flag. The theory at the end opens an
 * already downloaded file instead and checks which alert the service's ordered checks raise first.
 */
using System.Net;
using System.Reflection;
using App.VideoPlayback;
using CoreGraphicsStub;
using Downloader;
using Microsoft.EntityFrameworkCore;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Core.Utils;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Resources;

namespace ObroZa.Tests;

public class DownloadTests : IDisposable
{
    /// <summary>
    /// Byte i is i * 7 % 251, so index 40 gives 280 % 251 = 29. The pattern repeats every 251
    /// bytes, which does not divide the 4096-byte chunk size, so a misplaced or repeated chunk
    /// shows up in the comparison.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 256 * 1024).Select(i => (byte)(i * 7 % 251)).ToArray();
    readonly HttpListener listener = new();
    /// <summary>
    /// The last Range header the listener received, checked after a resume.
    /// </summary>
    string? rangeAsked;

    /// <summary>
    /// Holder's lists are static; xUnit builds a new instance per test, so each test begins with
    /// them empty.
    /// </summary>
    public DownloadTests() { Holder.DownloadList.Clear(); Holder.PackageList.Clear(); Holder.DownloadingContents.Clear(); }

    public void Dispose() { listener.Close(); CoreGraphicsHost.SetDisplays(1); }

    /// <summary>
    /// Looks a string up by name in the resources of the MauiDownloadService assembly, so expected
    /// alert texts match the ones the app shows.
    /// </summary>
    static string R(string name) => new System.Resources.ResourceManager("ObroZa.Client.Maui.Resources.Strings.AppStringResources", typeof(MauiDownloadService).Assembly).GetString(name)!;

    /// <summary>
    /// Content 7 of product 3. Passing done marks the content as already downloaded, so
    /// DownloadFile checks and opens it rather than fetching.
    /// </summary>
    static RioContentDto Content(string url, bool done = false) => new() { Id = 7, ProductId = 3, DurationInSeconds = 3600, DownloadUrl = url, IsDownloadedfile = done };

    static RioProductDto Product() => new()
    {
        Id = 11, Name = "P", ProductTitle = "T", ProductCode = "C", ValidTo = DateTimeOffset.MaxValue,
        UserId = 5, DeviceKey = AppConstants.DeviceKey, SerialKeyOpens = 3, SerialKeyWatchTime = 2, SerialKeyAllowSecondScreen = true
    };

    // Serves Data slowly on loopback, honouring "Range: bytes=N-".
    string Serve()
    {
        // The listener is started before the URL is returned, so the first request never meets a
        // closed port.
        var url = $"http://127.0.0.1:{ClientApplication.GetFreePort()}/";
        listener.Prefixes.Add(url);
        listener.Start();
        // Each request is answered without being awaited, so the loop returns to accepting at
        // once; it ends when the listener stops listening.
        _ = Task.Run(async () => { while (listener.IsListening) _ = Answer(await listener.GetContextAsync()); });
        return url + "video.mp4";
    }

    async Task Answer(HttpListenerContext c)
    {
        var (range, from, res) = (c.Request.Headers["Range"], 0, c.Response);
        if (range is not null)
        {
            rangeAsked = range;
            // The header is expected as "bytes=N-". The slice [6..^1] drops the six-character
            // "bytes=" prefix and the trailing dash, so "bytes=4096-" gives 4096.
            from = int.Parse(range[6..^1]);
            res.StatusCode = 206;
            // The range runs from the requested start to the last byte, for example bytes
            // 4096-262143/262144.
            res.AddHeader("Content-Range", $"bytes {from}-{Data.Length - 1}/{Data.Length}");
        }
        res.ContentLength64 = Data.Length - from;
        // A client that pauses or stops drops the connection mid-write; the catch then aborts the
        // response instead of leaving the task faulted.
        try
        {
            // Sends 4096 bytes every 5 ms: 64 chunks, about a third of a second for the whole
            // file, slow enough for a pause or stop to land mid-transfer.
            for (; from < Data.Length; from += 4096, await Task.Delay(5))
                await res.OutputStream.WriteAsync(Data.AsMemory(from, Math.Min(4096, Data.Length - from)));
            res.Close();
        }
        catch { res.Abort(); }
    }

    static async Task Until(Func<bool> done)
    {
        // Polls up to 500 times every 20 ms, about 10 s, then asserts once more, so a timeout
        // fails the test rather than passing silently.
        for (var i = 0; i++ < 500 && !done();) await Task.Delay(20);
        Assert.True(done());
    }

    (HostApp, IDownloadService, RioContentDto) Begin(string? folder = null)
    {
        var app = TestApp.Start(folder);
        return (app, app.Service<IDownloadService>(), Content(Serve()));
    }

    static async Task<DownloadPackage> Started(IDownloadService service, RioContentDto content, bool pause)
    {
        await service.DownloadFile(content, Product());
        // The first handler in DownloadList is the one just started, because the constructor
        // emptied the list.
        var package = Holder.DownloadList[0].GetDownloadService.Package;
        // Waits for the first bytes so that a pause or stop acts on a transfer already under way.
        await Until(() => package.ReceivedBytesSize > 0);
        if (!pause) return package;
        await service.PauseDownload(content);
        Assert.True(content.IsPaused);
        // Pausing must leave exactly one saved package in PackageList, and that package is
        // returned for the resume checks.
        return Assert.Single(Holder.PackageList);
    }

    [Fact]
    public async Task DownloadFetchesTheWholeFileIntoTheDownloadsFolderOnlyOnce()
    {
        var (_, service, content) = Begin();

        await service.DownloadFile(content, Product());
        // A second call for the same content must not start another download: there must be one
        // handler and one entry, keyed by the product's Id 11.
        await service.DownloadFile(content, Product());

        var handler = Assert.Single(Holder.DownloadList);
        Assert.Same(content, Assert.Single(Holder.DownloadingContents[11]));
        await Until(() => handler.GetDownloadService.Package.IsSaveComplete);
        // The finished file is written to the downloads folder as video.mp4, the last segment of
        // the served URL.
        Assert.Equal(Data, File.ReadAllBytes(Path.Combine(AppConstants.DownloadsFolder, "video.mp4")));
    }

    [Fact]
    public async Task ResumeAfterPauseFinishesTheFileFromWhereItStopped()
    {
        var (_, service, content) = Begin();
        var package = await Started(service, content, true);
        var paused = package.ReceivedBytesSize;

        await service.ResumeDownload(content, Product());

        await Until(() => package.IsSaveComplete);
        Assert.Equal(Data, File.ReadAllBytes(package.FileName));
        // The resumed request must start exactly at the byte count saved at the pause, for example
        // bytes=8192- after two chunks.
        Assert.Equal($"bytes={paused}-", rangeAsked);
        Assert.Single(Holder.DownloadList);
    }

    [Fact]
    public async Task ResumeWithNoSavedPackageStartsAfreshWithOneHandlerThatPausesAndResumes()
    {
        var (app, service, content) = Begin();
        // With no saved package, a resume behaves like a fresh download.
        await service.ResumeDownload(content, Product());
        var package = Assert.Single(Holder.DownloadList).GetDownloadService.Package;
        await Until(() => package.ReceivedBytesSize > 0);

        await service.PauseDownload(content);
        // The file size is read after pausing and again 200 ms later; an unchanged size shows that
        // nothing is written while paused.
        var paused = new FileInfo(package.FileName).Length;
        await Task.Delay(200);
        Assert.Equal(paused, new FileInfo(package.FileName).Length);
        await service.ResumeDownload(content, Product());

        await Until(() => package.IsSaveComplete);
        Assert.Equal(Data, File.ReadAllBytes(package.FileName));
        // This path must raise no alert.
        Assert.Empty(app.Alerts);
    }

    [Fact]
    public async Task StopCancelsTheDownloadAndRemovesItsFile()
    {
        var (_, service, content) = Begin();
        var package = await Started(service, content, false);

        await service.StopDownload(content);

        Assert.False(File.Exists(package.FileName));
        Assert.Empty(Holder.DownloadList);
    }

    [Fact]
    public async Task PausedDownloadIsSavedWhenAPageDisappearsAndResumesAfterARestart()
    {
        var folder = TestApp.NewFolder();
        var (app, service, content) = Begin(folder);
        var paused = (await Started(service, content, true)).ReceivedBytesSize;
        // An extra package with Id 8 is added; after the restart only the package for content 7
        // must come back.
        Holder.PackageList.Add(new DownloadPackage { Id = 8, SaveProgress = 100 });

        // Pushing a page and going back fires the page's disappearing handling, which saves the
        // paused package.
        await app.Navigation.PushAsync(new ContentPage());
        await app.Back();
        // Clearing the in-memory list before the restart shows that the package is reloaded from
        // the folder and not kept over from before.
        Holder.PackageList.Clear();
        app = TestApp.Start(folder);
        await app.Settle();

        var package = Assert.Single(Holder.PackageList);
        Assert.Equal((7, paused), (package.Id, package.ReceivedBytesSize));
        await app.Service<IDownloadService>().ResumeDownload(content, Product());
        await Until(() => package.IsSaveComplete);
        Assert.Equal(Data, File.ReadAllBytes(package.FileName));
    }

    [Fact]
    public async Task OpeningADownloadedFileWithNoStoredTimeShowsTheError()
    {
        var app = TestApp.Start();
        Preferences.Set(Keys.UserId, "5");

        // No NTP time is stored here, so opening the downloaded file ends with the common error
        // alert.
        await app.Service<IDownloadService>().DownloadFile(Content("http://127.0.0.1/video.mp4", true), Product());
        await app.Settle();

        Assert.StartsWith(R("CommonError") + " | ", Assert.Single(app.Alerts));
    }

    /// <summary>
    /// Wraps the real device info and changes only DeviceType, to Virtual, which is what the first
    /// check refuses.
    /// </summary>
    sealed class VirtualMac(IDeviceInfo d) : IDeviceInfo
    {
        public string Model => d.Model; public string Manufacturer => d.Manufacturer; public string Name => d.Name; public string VersionString => d.VersionString;
        public Version Version => d.Version; public DevicePlatform Platform => d.Platform; public DeviceIdiom Idiom => d.Idiom; public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>
    /// Fourteen cases: one per entry in checks, plus two cases in which every check passes.
    /// </summary>
    public static TheoryData<int> Cases => new(Enumerable.Range(0, 14));

    // Case n fails checks n and on (the first must win); 12 and 13 pass.
    [Theory, MemberData(nameof(Cases))]
    public async Task OpeningADownloadedFileStopsAtTheFirstFailingCheckWithItsAlert(int first)
    {
        var app = TestApp.Start();
        var service = (MauiDownloadService)app.Service<IDownloadService>();
        Preferences.Set(Keys.UserId, "5");
        Preferences.Set(AppConstants.STORAGE_KEY_NTP_TIME, $"{DateTimeOffset.Now:O}");
        var content = Content("http://127.0.0.1/video.mp4", true);
        var product = Product();
        // Case 13 uses a two-entry allowed-devices list; every other case uses Laptop, which the
        // check at index 7 replaces with Desktop to fail.
        product.SerialKeyAllowedDevices = first == 13 ? "Phone,29138" : "Laptop";
        // Analytics is saved to the database before DownloadFile, so the checks read this usage
        // from there.
        var analytics = new Analytics21 { ContentId = 7, ProductId = 3, ActivationId = 11, UserId = 5, AdditionalWatchTime = 1, ConsumedWatchTime = 4000 };
        var (past, error) = (DateTimeOffset.Now.AddDays(-1), R("CommonError") + " | ");
        // The checks in the order the service applies them. Each Fail breaks one condition, and
        // Alert is the "title | message" that the failure must produce.
        var checks = new (Action Fail, string Alert)[]
        {
            (() => typeof(DeviceInfo).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new VirtualMac(DeviceInfo.Current)]),
                error + R("RioAlert_VMActivation")),
            (() => product.IsExpired = true, "28345 | 28297"),
            (() => product.DeviceKey = "other", "28166 | 28407"),
            (() => { product.SerialKeyAllowSecondScreen = false; CoreGraphicsHost.SetDisplays(2, 0, 0); }, error + R("RioAlert_MultiScreenActivation")),
            (() => product.UserId = 6, $"{R("UIAlert_Alert")} | {string.Format(R("UIAlert_KeyExpired"), "T", "C")}"),
            (() => product.SerialKeyAccessStatus = 2, "25218 | 25232"),
            (() => product.ValidTo = past, $"{R("UIAlert_Sorry")} | {string.Format(R("UIAlert_SerialLocked"), "P", past)}"),
            (() => product.SerialKeyAllowedDevices = "Desktop", error + R("RioAlert_NotAllowed")),
            (() => analytics.LastPlayedAt = DateTimeOffset.Now.AddDays(1), "28595 | 28545"),
            (() => analytics.ConsumedOpens = 3, $"{AppStrings.OpensBalanceTotalTitle} | {AppStrings.OpensBalanceTotalMessage}"),
            (() => analytics.ConsumedWatchTime = 20000, "24807 | 24764"),
            (() => product.SerialKeyTotalAllowedDuration = 1, "27811 | 26813"),
        };
        // Applying every failure from first onward leaves only the first check to account for the
        // alert. For example, first = 3 applies failures 3 to 11, and the alert must be the
        // multi-screen one.
        foreach (var c in checks.Skip(first)) c.Fail();
        await using var db = await app.Service<IDbContextFactory<ClientAppDbContext>>().CreateDbContextAsync();
        db.Add(analytics);
        await db.SaveChangesAsync();
        await service.DownloadFile(content, product);
        await app.Settle();

        // Exactly one alert is expected when a check fails; the passing cases must show none and
        // set the total watch time to 10800 s.
        if (first < checks.Length)
            Assert.Equal(checks[first].Alert, Assert.Single(app.Alerts));
        else
            Assert.Equal((0, 10800L), (app.Alerts.Count, service.TotalWatchTimeinSeconds));
    }
}
