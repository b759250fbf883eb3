/*
 * Exercises the container service and the file player against a container that RioFile.Write
 * creates in a new folder for each test. Each test starts its own host app with TestApp.Start and
 * resolves the services from it. It then checks the results twice: once through the service API
 * and once through the loopback HTTP addresses the player hands out. Open must come before any
 * read. Close, or the player's CloseAsync, ends both the container and its serving address. The
 * shared HttpClient and the Get helper send plain or ranged GET requests to those addresses.
 */
using System.Net;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos;

namespace ObroZa.Tests;

public class ContainerTests
{
    /// <summary>
    /// OpenKey opens the container itself and FileKey opens the video entry inside it; the tests
    /// use any other string as the wrong key.
    /// </summary>
    const string OpenKey = "ekasekfjgballflkajKJAJ5634fsadflksajewr", FileKey = "fkfkkgkfejksafgkKMAADffffkla129mk101kka";
    /// <summary>
    /// One client serves every test, and each request is built separately, so a Range header set
    /// for one call never carries over to the next.
    /// </summary>
    static readonly HttpClient Http = new();

    static async Task<HttpResponseMessage> Get(string url, string? range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // TryAddWithoutValidation passes the range text exactly as given, so suffix forms such as
        // "bytes=-10" reach the server unchanged.
        if (range is not null) request.Headers.TryAddWithoutValidation("Range", range);
        return await Http.SendAsync(request);
    }

    [Fact]
    public void ContainerOpensWithItsKeyAndReadsTagsInfoJsonAndProduct()
    {
        var app = TestApp.Start();
        var path = RioFile.Write(TestApp.NewFolder());
        var container = app.Service<IContainerService>();

        container.Open(path, OpenKey, true);

        Assert.True(container.Active);
        // Once Open succeeds, contentid and filename are read from the written container: 7 and
        // video.mp4.
        Assert.Equal(7, container.contentid);
        Assert.Equal("video.mp4", container.filename);
        Assert.True(container.FileExists("css\\site.css"));
        var info = container.GetContentInfo(path, "platform.txt");
        // Comparing eight fields as one tuple means a failing run shows every actual value
        // together.
        Assert.Equal((false, ".mp4", 7, 11, 600L, 3, 303, "Course"), (info.IsCorrupted, info.ContentExtension, info.ContentId, info.ContentKey, info.DurationInSeconds, info.ProductId, info.ProductCode, info.ProductName));
        // A metadata name that is not in the container gives null, not an empty info object.
        Assert.Null(container.GetContentInfo(path, "other.txt"));
        Assert.NotNull(container.GetJsonInfo(path));
        var product = container.GetProduct();
        Assert.Equal((3, "Course"), (product.ProductId, product.Name));
        container.Close();
        Assert.False(container.Active);
    }

    [Fact]
    public void WrongKeysOpenNothingAndReadNothingAndAMissingVaultThrows()
    {
        var app = TestApp.Start();
        var path = RioFile.Write(TestApp.NewFolder());
        var container = app.Service<IContainerService>();

        container.Open(path, OpenKey, true);
        // A wrong file key makes both read paths return an empty stream rather than throw, which
        // is why the check is on Length being 0.
        Assert.Equal(0, container.OpenFileEx("video.mp4", "another key").Length);
        Assert.Equal(0, container.OpenFile("video.mp4", "another key").Length);
        using var video = new MemoryStream();
        container.OpenFileEx("video.mp4", FileKey).CopyTo(video);
        Assert.Equal(RioFile.Video, video.ToArray());

        container.Close();
        // A wrong container key leaves the service inactive without throwing, whereas a path that
        // does not exist throws.
        container.Open(path, "another key", true);
        Assert.False(container.Active);
        Assert.ThrowsAny<Exception>(() => container.Open(path + ".missing", OpenKey, true));
    }

    [Fact]
    public async Task VideoUrlServesTheRangesAPlayerAsksForUntilClosed()
    {
        var app = TestApp.Start();
        var path = RioFile.Write(TestApp.NewFolder());
        var player = app.Service<IFilePlayerService>();
        var container = app.Service<IContainerService>();
        var url = await player.GetVideoUrl(path, container);
        // The address is loopback on a free port, with a double slash before the file name.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+//video\.mp4$", url);

        var part = await Get(url, "bytes=100-199");
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        // The range 100-199 is inclusive, so 100 bytes come back, matching the slice 100..200 of
        // the 5000-byte video.
        Assert.Equal("bytes 100-199/5000", part.Content.Headers.ContentRange!.ToString());
        Assert.Equal(RioFile.Video[100..200], await part.Content.ReadAsByteArrayAsync());

        // A suffix range asks for the last 10 bytes. A start at 6000 lies past the 5000-byte end
        // and must give 416.
        var tail = await Get(url, "bytes=-10");
        Assert.Equal(RioFile.Video[^10..], await tail.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await Get(url, "bytes=6000-")).StatusCode);
        var whole = await Get(url);
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal(RioFile.Video, await whole.Content.ReadAsByteArrayAsync());

        // Closing the player also closes the container and stops serving, so the next request
        // fails at connection level with HttpRequestException rather than with an HTTP status.
        await player.CloseAsync();
        Assert.False(container.Active);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Get(url));
    }

    [Fact]
    public async Task PdfUriCarriesTheContainersFileAsData()
    {
        var app = TestApp.Start();
        var path = RioFile.Write(TestApp.NewFolder());
        var pdf = await app.Service<IFilePlayerService>().GetPdfUri(path, app.Service<IContainerService>());
        // The expected value is the prefix text looked up in the string table followed by the
        // Base64 of the container's file bytes, which here are the video bytes.
        Assert.Equal(App.VideoPlayback.StringTable.Lookup(30501) + Convert.ToBase64String(RioFile.Video), pdf);
    }

    [Fact]
    public async Task HtmlUriServesThePageAndTheFilesItLinks()
    {
        var app = TestApp.Start();
        var path = RioFile.Write(TestApp.NewFolder(), "index.html", 8);
        var url = await app.Service<IFilePlayerService>().GetHtmlUri(path, app.Service<IContainerService>());
        // The HTML address is the server root, and files the page links resolve relative to it.
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/$", url);

        var page = await Get(url);
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Equal(RioFile.Html, await page.Content.ReadAsStringAsync());
        var css = await Get(url + "css/site.css");
        Assert.Equal("text/css", css.Content.Headers.ContentType!.MediaType);
        Assert.Equal("body { color: black; }", await css.Content.ReadAsStringAsync());
        // A linked path with no matching entry in the container gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "css/missing.css")).StatusCode);
    }

    [Fact]
    public async Task StartServerStreamsThePointedFileOnlyForItsName()
    {
        var app = TestApp.Start();
        // Settle lets start-up work finish so that the server on AppConstants.FreePort is
        // listening before the first request.
        await app.Settle();
        // The container path is escaped because it travels in a query string and may hold
        // separators or spaces.
        var path = Uri.EscapeDataString(RioFile.Write(TestApp.NewFolder()));
        var url = $"http://127.0.0.1:{AppConstants.FreePort}/stream?filePath={path}&fileName=";

        // Only the one expected file name streams the file; any other name gets 404 even for the
        // same path.
        var stream = await Get(url + "0ekFHk763sjob.txt");
        Assert.Equal(HttpStatusCode.OK, stream.StatusCode);
        Assert.Equal("stream-bytes", await stream.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "other.txt")).StatusCode);
    }

    [Fact]
    public void CryptoRoundTripsAndUriCombining()
    {
        var aes = new BCCrypt();
        // Encrypting with a 16-character key must change the text, and decrypting with the same
        // key and flag must restore it.
        var cipher = aes.AESEncryption("vault-password-1", "1234567890101112", false);
        Assert.NotEqual("vault-password-1", cipher);
        Assert.Equal("vault-password-1", aes.AESDecryption(cipher, "1234567890101112", false));
        // Every character NewPassword returns must be a real character, never the U+FFFD
        // replacement that a failed decoding leaves.
        Assert.DoesNotContain('\uFFFD', aes.NewPassword());

        var secret = CryptoHelper.Encrypt("activation 12");
        Assert.NotEqual("activation 12", secret);
        Assert.Equal("activation 12", CryptoHelper.Decrypt(secret));
        // Decrypt must also accept text whose '+' signs became spaces, as happens when Base64
        // passes through query-string decoding.
        Assert.Equal("activation 12", CryptoHelper.Decrypt(secret.Replace('+', ' ')));

        // Slashes and backslashes at the joins collapse to single forward slashes, and with no
        // parts the result is an empty string.
        Assert.Equal("http://127.0.0.1:5000/a/b.css", UriHelper.CombineUri("http://127.0.0.1:5000/", "/a\\", "b.css"));
        Assert.Equal("", UriHelper.CombineUri());
    }
}
