/*
 * Publishes page messages through the host app and checks the page each one pushes. The pages
 * covered are the container-backed HTML page, the exam page and the two meeting pages. Start seeds
 * the storage service with key/value pairs before the message is sent. Url reads the address a
 * named WebView was given. Messages are named by string-table lookups. WebView navigation events
 * are raised directly through IWebViewController to drive the pages' handlers.
 */
using System.Web;
using App.VideoPlayback;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Dtos.RioExam;
using ObroZa.Shared.Services.Contracts;
using Plugin.Maui.ScreenSecurity;

namespace ObroZa.Tests;

public class PagesTests
{
    /// <summary>
    /// Product 3 with five opens and content 7; expired sets IsExpired so the refusal path can be
    /// exercised.
    /// </summary>
    static ShowPageRequest Html(string path, bool expired = false) => new()
    {
        FilePath = path,
        Product = new() { Id = 1, ProductId = 3, TenantId = 2, Name = "Course", IsExpired = expired, SerialKeyOpens = 5 },
        Content = new() { Id = 7, ProductId = 3, ContentKey = 11 }
    };

    static async Task<HostApp> Start(params string[] items)
    {
        var app = TestApp.Start();
        // Items come as key, value pairs, so an odd count would index past the end.
        for (var i = 0; i < items.Length; i += 2) await app.Service<IStorageService>().SetItem(items[i], items[i + 1]);
        return app;
    }

    /// <summary>
    /// Gives null when the WebView has no URL source, as on a refused page.
    /// </summary>
    static string? Url(Page page, string name) => (page.FindByName<WebView>(name).Source as UrlWebViewSource)?.Url;

    [Fact]
    public async Task HtmlPageServesTheContainerWithProtectionAndCountsOneOpenButRefusesExpired()
    {
        var app = await Start(Keys.UserId, "5");
        var path = RioFile.Write(TestApp.NewFolder(), "index.html");
        await app.Publish(StringTable.Lookup(25286), Html(path));

        var page = Assert.IsType<ShowHtmlPage>(app.Top);
        Assert.True(app.Service<IScreenSecurity>().IsProtectionEnabled);
        using var http = new HttpClient();
        Assert.Equal(RioFile.Html, await http.GetStringAsync(Url(page, "webView")));
        Assert.Equal("body { color: black; }", await http.GetStringAsync(Url(page, "webView") + "css/site.css"));
        // Showing the page counts exactly one open in the analytics for content 7, product 3, user
        // 5 and activation 1.
        Assert.Equal(1, (await app.Service<IDataService>().GetAnalyticsDetailsById(7, 3, 5, 1))!.OpensDetails);
        ((IWebViewController)page.FindByName<WebView>("webView")).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, null, Url(page, "webView"), WebNavigationResult.Failure));
        // A failed navigation reported by the WebView raises an alert whose message is the
        // WebNavigationResult name, Failure.
        await app.Settle();
        Assert.Equal($"{StringTable.Lookup(29360)} | Failure", Assert.Single(app.Alerts));

        // Closing the page stops serving it; a second open serves it again on a new address.
        var address = Url(page, "webView")!;
        await app.Back();
        // A null StatusCode means no HTTP response came back at all: the server is gone rather
        // than answering with an error.
        Assert.Null((await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(address))).StatusCode);
        await app.Publish(StringTable.Lookup(25286), Html(path));
        // The second page is read from app.Top and gets its own address, not the stored one.
        Assert.Equal(RioFile.Html, await http.GetStringAsync(Url(app.Top, "webView")));
        await app.Back();
        app.Alerts.Clear();
        await app.Publish(StringTable.Lookup(25286), Html(path, expired: true));
        // An expired product is refused with the expired-product alert, and the WebView never gets
        // a source.
        Assert.StartsWith("Dein Produkt ist abgelaufen! |", Assert.Single(app.Alerts));
        Assert.Null(Url(app.Top, "webView"));
    }

    [Fact]
    public async Task HtmlPageCloseButtonPopsThePageAndClearsTheSource()
    {
        var app = await Start(Keys.UserId, "5");
        await app.Publish(StringTable.Lookup(25286), Html(RioFile.Write(TestApp.NewFolder(), "index.html")));
        var page = (ShowHtmlPage)app.Top;

        // The Close button is found by its text in the visual tree, and its command is run
        // directly.
        page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Close").Command.Execute(null);
        await app.Settle();
        Assert.Single(app.Navigation.Navigation.NavigationStack);
        // Closing empties the view model's Source and turns screen protection off.
        Assert.Equal("", page.ViewModel.Source);
        Assert.False(app.Service<IScreenSecurity>().IsProtectionEnabled);

        // Built with the view model alone, the page still protects the screen while shown.
        await app.Navigation.PushAsync(new ShowHtmlPage(app.MauiApp.Services.GetRequiredService<WebPageViewModel>()));
        Assert.True(app.Service<IScreenSecurity>().IsProtectionEnabled);
        await app.Back();
        Assert.False(app.Service<IScreenSecurity>().IsProtectionEnabled);
    }

    /// <summary>
    /// Each attempts array is a flat list of id, status pairs. The first row expects attempt 4 and
    /// then report 6; the second expects no address and then report 3.
    /// </summary>
    [Theory]
    [InlineData(new[] { 5, 7, 3, 8, 6, 1, 4, 2, 9, 0 }, "42&Row=7&sname=tok&email=tok&tbl=9&attemptId=4", 6)]
    [InlineData(new[] { 3, 8, 2, 7 }, null, 3)]
    public async Task ExamPageShowsTheLowestOpenAttemptThenTheReportOnTheMarker(int[] attempts, string? attempt, int report)
    {
        var app = await Start("productId", "42", "access_token", "tok");
        var exam = new ActiveExamDetailsDto { ActiveProduct = new() { Id = 9 }, ActiveContent = new() { Id = 7 }, examAttemptList = new() };
        // Entries are read two at a time: id first, then EStatus.
        for (var i = 0; i < attempts.Length; i += 2) exam.examAttemptList.ExamAttempts.Add(new() { Id = attempts[i], EStatus = attempts[i + 1] });
        await app.Publish(StringTable.Lookup(25137), exam);

        const string Address = "Testimonial/TestBPAttempt.aspx?test=";
        // When no attempt qualifies, the page keeps a null URL.
        Assert.Equal(attempt is null ? null : Address + attempt, Url(Assert.IsType<McqWebPage>(app.Top), "webviewMcqWebPage"));
        var web = app.Top.FindByName<WebView>("webviewMcqWebPage");
        ((IWebViewController)web).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, "https://exam.test/webpageMcqSignalrQuestionAfter"));
        // Navigating to a URL that contains webpageMcqSignalrQuestionAfter switches the page to
        // the report address.
        await app.Settle();
        // The report query keeps productId 42, the stored token for sname and email, and the
        // report attempt id; Row and tbl are dropped.
        Assert.Equal($"{Address}42&sname=tok&email=tok&attemptId={report}", Url(app.Top, "webviewMcqWebPage"));
    }

    [Fact]
    public async Task ZoomMeetingPageJoinsWithTheMeetingReEncrypted()
    {
        var app = await Start("USER_LOGGEDIN_NAME", "Ann Lee", "USER_LOGGEDIN_EMAIL", "ann@mail.test");
        // The meeting id and password arrive encrypted with BCCrypt, as the request carries them.
        string Enc(string plain) => new BCCrypt().AESEncryption(plain, "<meeting-decryption-key>", false);
        await app.Publish(StringTable.Lookup(25108), new ShowPageRequest { ProductRetrive = new() { EncZoomMeetingID = Enc("8812345"), EncZoomMeetingPassword = Enc("pw9") } });

        // The expected URL holds each value re-encrypted with CryptoHelper and URL-encoded. The
        // stored name and email are URL-encoded as well, so a space becomes + and @ becomes %40.
        string Code(string plain) => HttpUtility.UrlEncode(CryptoHelper.Encrypt(plain));
        Assert.Equal($"{Code("8812345")}/join?prefer=1&un=Ann+Lee&pwd={Code("pw9")}&email=ann%40mail.test",
            Url(Assert.IsType<ZoomMeetingPage>(app.Top), "myWebView"));
    }

    [Fact]
    public async Task ZoomPageHandsTheRequestToTheWebUi()
    {
        var app = await Start();
        var request = new ZoomMeetingRequest { MeetingNumber = "88", MeetingName = "Ann" };
        await app.Publish(StringTable.Lookup(25335), request);

        var view = (BlazorWebView)Assert.IsType<ZoomPage>(app.Top).Content;
        // The Blazor view must receive the very same request object as its Request parameter.
        Assert.Same(request, view.RootComponents.Single().Parameters!["Request"]);
    }
}
