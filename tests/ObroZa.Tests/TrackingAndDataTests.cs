/*
 * Checks watch-time and opens bookkeeping in three areas: the balances a
 * ContentValidationTrackingModel derives from its counters, how playback adds debited seconds
 * while a video runs, and how the data service saves, finds and sums analytics details per
 * activation. Details fixes product 3 and user 4, so records differ only in activation, content
 * and seconds watched.
 */
using App.VideoPlayback;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using MacHost;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Enums.Security;
using ObroZa.Shared.Resources;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Tests;

public class TrackingAndDataTests
{
    /// <summary>
    /// Each record has one open, and watched becomes the seconds debited for that content.
    /// </summary>
    static AnalyticsDetails21 Details(int activation, int content, long watched) => new()
    {
        ActivationId = activation, ProductId = 3, ContentId = content, UserId = 4, OpensDetails = 1, WatchTimeInSecondsDetails = watched
    };

    [Fact]
    public void BalancesOnFreshAndUsedRecordsFollowTheCounters()
    {
        // With nothing used yet, the product credit stays 0 and the type is DebitBySpeed.
        var fresh = new ContentValidationTrackingModel(10, 2, 0, 0, 2f, 0.5f, 600, 0, 0, 0, 0, 0);
        Assert.Equal(12, fresh.OpensBalanceTotal);
        Assert.Equal(1500, fresh.WatchTimeInSecondsBalanceTotal);
        Assert.Equal(0, fresh.WatchTimeInSecondsCreditForProduct);
        Assert.Equal(EWatchTimeType.DebitBySpeed, fresh.EWatchTimeType);

        // Once the later counters are set, the product credit becomes 7200 and the type changes to
        // Debit1X.
        var used = new ContentValidationTrackingModel(10, 2, 3, 4, 2f, 0.5f, 600, 100, 200, 2, 500, 1);
        Assert.Equal(5, used.OpensBalanceTotal);
        Assert.Equal(1200, used.WatchTimeInSecondsBalanceTotal);
        Assert.Equal(7200, used.WatchTimeInSecondsCreditForProduct);
        Assert.Equal(6700, used.WatchTimeInSecondsBalanceForProduct);
        Assert.Equal(EWatchTimeType.Debit1X, used.EWatchTimeType);

        // Both balances follow the counters directly: adding 30 seconds lowers them from 1200 to
        // 1170 and from 6700 to 6670.
        used.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;
        used.WatchTimeInSecondsDebitForProduct += 30;
        Assert.Equal(1170, used.WatchTimeInSecondsBalanceTotal);
        Assert.Equal(6670, used.WatchTimeInSecondsBalanceForProduct);
    }

    [Fact]
    public async Task ProductWithoutCreditHoursPlaysOnPastItsDebitedTotal()
    {
        var folder = TestApp.NewFolder();
        var app = TestApp.Start(folder);
        await app.Service<IStorageService>().SetItem(Keys.UserId, "4");
        // 3590 seconds are already debited on another content (8) under activation 5, which
        // matches the product Id of 5 below.
        await app.Service<IDataService>().SaveAnalyticsDetails(Details(5, 8, 3590));
        await app.Publish(StringTable.Lookup(25318), new ShowPageRequest
        {
            Product = new RioProductDto { Id = 5, ProductId = 3, Name = "Course", SerialKeyOpens = 5, SerialKeyWatchTime = 2 },
            Content = new RioContentDto { Id = 7, ProductId = 3, ContentKey = 11, DurationInSeconds = 600, ProductTotalAllowedDuration = 0 },
            FilePath = RioFile.Write(folder)
        });
        var page = Assert.IsType<PlayVideoPage>(app.Top);
        var player = page.FindByName<MediaElement>("videoPlayer");
        Assert.Equal(MediaElementState.Playing, player.CurrentState);

        // Advancing the host clock 30 seconds during playback adds 30 to the product debit: 3590 +
        // 30 = 3620. The page stays up with no alert.
        HostDispatcher.Instance.Step(30);
        await app.Settle();

        Assert.Equal(3620, page.ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForProduct);
        Assert.Same(page, app.Top);
        Assert.Equal(MediaElementState.Playing, player.CurrentState);
        Assert.Empty(app.Alerts);
    }

    [Fact]
    public async Task SavedDetailsAreFoundAndUpdatedInPlace()
    {
        var data = TestApp.Start().Service<IDataService>();
        var record = Details(5, 7, 120);
        var id = await data.SaveAnalyticsDetails(record);
        Assert.True(id > 0);

        // The arguments line up with the record as content 7, product 3, user 4 and activation 5;
        // changing only the last one to 6 finds nothing.
        var found = await data.GetAnalyticsDetailsById(7, 3, 4, 5);
        Assert.Equal((id, 120L, 1L), (found!._Id, found.WatchTimeInSecondsDetails, found.OpensDetails));
        Assert.Null(await data.GetAnalyticsDetailsById(7, 3, 4, 6));

        found.WatchTimeInSecondsDetails = 480;
        found.OpensDetails = 2;
        // Saving a found record keeps its _Id, so it updates that row instead of adding a new one.
        Assert.Equal(id, await data.SaveAnalyticsDetails(found));
        var updated = await data.GetAnalyticsDetailsById(7, 3, 4, 5);
        Assert.Equal((id, 480L, 2L), (updated!._Id, updated.WatchTimeInSecondsDetails, updated.OpensDetails));
    }

    [Fact]
    public async Task ActivationDebitSumsItsContentsOnly()
    {
        var data = TestApp.Start().Service<IDataService>();
        Assert.Equal(0, await data.WatchTimeInSecondsDebitForProductByActivationId(5));
        await data.SaveAnalyticsDetails(Details(5, 7, 100));
        await data.SaveAnalyticsDetails(Details(5, 8, 250));
        await data.SaveAnalyticsDetails(Details(6, 7, 1000));

        // Activation 5 sums 100 + 250 = 350, while the 1000 seconds under activation 6 stay
        // separate.
        Assert.Equal(350, await data.WatchTimeInSecondsDebitForProductByActivationId(5));
        Assert.Equal(1000, await data.WatchTimeInSecondsDebitForProductByActivationId(6));
    }
}
