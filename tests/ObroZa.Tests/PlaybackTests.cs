/*
 * Publishes video, audio and VOD messages and checks both the player pages and the watch-time
 * accounting behind them. Time advances only through HostDispatcher.Instance.Step, so debits,
 * saves and limit alerts happen at known ticks. Settle then lets the asynchronous work after a
 * tick finish. Used seeds earlier usage for activation 1 of product 3. ClosedPageDebitsNoMore ends
 * several tests by popping the page and proving that its timers no longer count.
 */
using ApiServer;
using App.VideoPlayback;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.Configuration;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Resources;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Tests;

public class PlaybackTests
{
    const int UserId = 5;
    /// <summary>
    /// Message names for the video and VOD pages, read from the string table.
    /// </summary>
    static readonly string Video = StringTable.Lookup(25318), Vod = StringTable.Lookup(25100);

    // Activation 1 of product 3, content 7 of 600 s watchable twice (1200 s).
    static ShowPageRequest Request(int opens = 3, int watchType = 0, int creditHours = 0) => new()
    {
        FilePath = RioFile.Write(TestApp.NewFolder()),
        Product = new() { Id = 1, ProductId = 3, Name = "Course", SerialKeyOpens = opens, SerialKeyWatchTime = 2, SerialKeyEWatchTimeType = watchType },
        Content = new() { Id = 7, ProductId = 3, ContentKey = 11, DurationInSeconds = 600, ProductTotalAllowedDuration = creditHours }
    };

    static async Task<HostApp> Start()
    {
        var app = TestApp.Start();
        // Every test that uses this helper runs as user 5.
        await app.Service<IStorageService>().SetItem(Keys.UserId, UserId.ToString());
        return app;
    }

    /// <summary>
    /// Records seconds and opens already used by one content of activation 1, product 3, before the
    /// page opens.
    /// </summary>
    static Task Used(HostApp app, int contentId, long seconds = 0, long opens = 0) => app.Service<IDataService>().SaveAnalyticsDetails(
        new() { ActivationId = 1, ProductId = 3, ContentId = contentId, UserId = UserId, WatchTimeInSecondsDetails = seconds, OpensDetails = opens });

    /// <summary>
    /// Each player page holds exactly one MediaElement; Single fails on none or several.
    /// </summary>
    static MediaElement Player(Page page) => page.GetVisualTreeDescendants().OfType<MediaElement>().Single();

    // After the page is popped, its player and timer are stopped: 30 more ticks debit nothing and show no alert.
    static async Task ClosedPageDebitsNoMore(HostApp app, ContentValidationTrackingModel model)
    {
        // The debit is read before the pop and compared again after 30 further ticks.
        var debit = model.WatchTimeInSecondsDebitForProduct;
        await app.Back();
        Assert.DoesNotContain(HostDispatcher.Instance.Timers, timer => timer.IsRunning);
        HostDispatcher.Instance.Step(30);
        await app.Settle();
        Assert.Equal(debit, model.WatchTimeInSecondsDebitForProduct);
        Assert.Empty(app.Alerts);
    }

    [Theory]
    [InlineData(25318, typeof(PlayVideoPage))]
    [InlineData(25410, typeof(PlayAudioPage))]
    public async Task VideoAndAudioMessagesPushAPageWhosePlayerGetsTheContainersVideo(int message, Type pageType)
    {
        var app = await Start();
        await app.Publish(StringTable.Lookup(message), Request());

        Assert.IsType(pageType, app.Top);
        var player = Player(app.Top);
        Assert.Equal(MediaElementState.Playing, player.CurrentState);
        using var http = new HttpClient();
        // The player source is a loopback URL that serves the container's video bytes.
        Assert.Equal(RioFile.Video, await http.GetByteArrayAsync(player.Source));
        // Two playing ticks before the close give the close check a non-zero debit to hold steady.
        HostDispatcher.Instance.Step(2);
        // Both the video and the audio page bind a PlayVideoPageModel, so the cast holds for
        // either.
        await ClosedPageDebitsNoMore(app, ((PlayVideoPageModel)app.Top.BindingContext).ContentValidationTrackingModel);
    }

    /// <summary>
    /// watchType 1 debits one second per playing tick whatever the speed; watchType 0 scales by
    /// speed, so 30 ticks at 1.5 give 45.
    /// </summary>
    [Theory]
    [InlineData(1, 1.5, 30)]
    [InlineData(0, 1.5, 45)]
    public async Task ThirtyPlayingTicksDebitFlatForDebit1XAndBySpeedOtherwise(int watchType, double speed, int expected)
    {
        var app = await Start();
        await app.Publish(Video, Request(watchType: watchType));
        var model = ((PlayVideoPage)app.Top).ViewModel.ContentValidationTrackingModel;
        var player = Player(app.Top);
        player.Speed = speed;

        // 29 playing ticks, then 5 paused ticks that must debit nothing, then one more playing
        // tick: 30 in all.
        HostDispatcher.Instance.Step(29);
        player.Pause();
        HostDispatcher.Instance.Step(5);
        // The log debit is still 0 at this point and is only filled in on the 30th playing tick.
        Assert.Equal(0, model.WatchTimeInSecondsDebitForAnalyticsLog);
        player.Play();
        HostDispatcher.Instance.Step(1);

        // All three debit counters must agree after the 30th playing tick.
        Assert.Equal(new long[] { expected, expected, expected }, new[] { model.WatchTimeInSecondsDebitFromAnalyticsDetails,
            model.WatchTimeInSecondsDebitForAnalyticsLog, model.WatchTimeInSecondsDebitForProduct });
    }

    /// <summary>
    /// Either way 10 s remain: 3600 - 3590 against the product's one credit hour, or 1200 - 1190
    /// against the content's own allowance. Thirty ticks therefore run past the limit.
    /// </summary>
    [Theory]
    [InlineData(true, 1, 8, 3590)]   // another content of the activation used 3590 of the product's 3600 s
    [InlineData(false, 0, 7, 1190)]  // this content used 1190 of its 1200 s; no credit hours, no product limit
    public async Task UsedUpWatchTimeEndsPlaybackWithItsAlert(bool product, int creditHours, int contentId, long usedSeconds)
    {
        var app = await Start();
        await Used(app, contentId, usedSeconds);
        await app.Publish(Video, Request(creditHours: creditHours));
        Assert.IsType<PlayVideoPage>(app.Top);

        HostDispatcher.Instance.Step(30);
        await app.Settle();

        // Running out pops the player page back to the root and shows the matching balance alert.
        Assert.Single(app.Navigation.Navigation.NavigationStack);
        var alert = Assert.Single(app.Alerts);
        Assert.Contains(product ? AppStrings.WatchTimeBalanceForProductMessage : AppStrings.WatchTimeBalanceTotalMessage, alert);
    }

    [Fact]
    public async Task The360thPlayingTickSavesTheDetails()
    {
        var app = await Start();
        await app.Publish(Video, Request(watchType: 1));
        var data = app.Service<IDataService>();

        // Nothing is stored after 359 ticks, so the save is tied to tick 360 and not to any
        // earlier interval.
        HostDispatcher.Instance.Step(359);
        await app.Settle();
        Assert.Null(await data.GetAnalyticsDetailsById(7, 3, UserId, 1));
        HostDispatcher.Instance.Step(1);
        await app.Settle();

        Assert.Equal(360, (await data.GetAnalyticsDetailsById(7, 3, UserId, 1))?.WatchTimeInSecondsDetails);
    }

    [Fact]
    public async Task AFailedLoadGoesToTheExceptionHandler()
    {
        var app = TestApp.Start();
        // A user id that is not a number makes the load fail with a FormatException, which ends up
        // in the error output captured here.
        await app.Service<IStorageService>().SetItem(Keys.UserId, "five");
        var (error, console) = (new StringWriter(), Console.Error);
        Console.SetError(error);
        try { await app.Publish(Video, Request()); }
        finally { Console.SetError(console); }

        Assert.Contains("FormatException", error.ToString());
    }

    /// <summary>
    /// The parameterless constructor must still create the disappearing command.
    /// </summary>
    [Fact]
    public void AudioPageModelBuildsWithoutItsServices() => Assert.NotNull(new PlayAudioPageModel().PageDisappearingCommand);

    [Fact]
    public async Task VodMessagePlaysTheApiLinkAndGetUrlGivesTheSame()
    {
        var app = await Start();
        // A local API server answers from catalogue.json at the address in the app's
        // configuration; disposing it stops the server.
        using var api = ApiServerHost.Start(app.Service<IConfiguration>()["ApiServerAddress"]!, Path.Combine(AppContext.BaseDirectory, "catalogue.json"));
        var request = Request();
        const string link = "https://media.example.invalid/vod/7.m3u8";

        await app.Publish(Vod, request);

        Assert.IsType<PlayVodPage>(app.Top);
        // The page plays the link from the API directly, and GetUrl must return the same link for
        // that content and product.
        Assert.Equal(link, Player(app.Top).Source);
        Assert.Equal(link, await app.Service<IPlayerJSService>().GetUrl(request.Content, request.Product));

        // The save on disappearing still sees the debit made before the close.
        HostDispatcher.Instance.Step(30);
        await ClosedPageDebitsNoMore(app, ((PlayVodPage)app.Top).PageModel.ContentValidationTrackingModel);
        // The 30 ticks are saved as 30 s when the page disappears.
        Assert.Equal(30, (await app.Service<IDataService>().GetAnalyticsDetailsById(7, 3, UserId, 1))?.WatchTimeInSecondsDetails);
    }

    [Fact]
    public async Task VodMessageWithNoOpensLeftShowsTheAlertAndPushesNoPage()
    {
        var app = await Start();
        // Two opens already used out of two allowed leaves none, so the message only shows the
        // alert.
        await Used(app, 7, opens: 2);

        await app.Publish(Vod, Request(opens: 2));

        Assert.Single(app.Navigation.Navigation.NavigationStack);
        Assert.Equal($"{StringTable.Lookup(29028)} | {AppStrings.OpensBalanceTotalMessage}", Assert.Single(app.Alerts));
    }
}
