using System.Collections.Concurrent;
using Downloader;
using ObroZa.Shared.Dtos;

namespace ObroZa.Client.Core.Utils;

/// <summary>
/// The downloads of this run: their handlers, the packages kept to resume, and the contents per product.
/// </summary>
public static class Holder
{
    public static List<DownloadHandler> DownloadList { get; } = new();
    public static List<DownloadPackage> PackageList { get; } = new();
    public static ConcurrentDictionary<int, List<RioContentDto>> DownloadingContents { get; } = new();
}

public class DownloadItem
{
    public string Id { get; set; }
    public string Url { get; set; }
    /// <summary>
    /// The local path the file is written to.
    /// </summary>
    public string FileName { get; set; }
    public string FileType { get; set; }
}

/// <summary>
/// One content's download.
/// </summary>
public class DownloadHandler(int? contentId, int productId)
{
    public int? GetContentId => contentId;
    public DownloadService GetDownloadService { get; } = new();
    public CancellationTokenSource GetCancellationToken { get; } = new();
    public DownloadItem DownloadItem { get; set; }

    public Task DownloadFile(DownloadItem downloadItem)
    {
        DownloadItem = downloadItem;
        var package = new DownloadPackage { Id = contentId ?? 0, Address = downloadItem.Url, FileName = downloadItem.FileName };
        return GetDownloadService.DownloadFileTaskAsync(package, GetCancellationToken.Token);
    }
}
