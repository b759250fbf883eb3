/*
 * Contracts the client's core code depends on; most implementations are registered per platform
 * through dependency injection. Device facts, directories and the app version come from
 * IBitDeviceCoordinator. A rio container opened through IContainerService is handed, along with a
 * file path, to IFilePlayerService to get playable URIs. Downloads and local analytics have their
 * own services, and IPubSubService carries messages between the web UI and the app.
 * IContentService and IProductService declare no members.
 */
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Files;
using ObroZa.Shared.Dtos.PushNotification;
using ObroZa.Shared.Models;

namespace ObroZa.Client.Core.Services.Contracts;

/// <summary>
/// GetStatusBarHeight, the two directory getters, HasInternetAccess and GetAppVersion are
/// synchronous, so an implementation must answer them without awaiting. GetAppVersionAsync is the
/// awaitable counterpart of GetAppVersion.
/// </summary>
public interface IBitDeviceCoordinator
{
    double GetStatusBarHeight();
    Task ApplyTheme(bool isDark);
    Task<string> GetDeviceType();
    Task<string> GetDeviceId();
    Task SetSecure(string secureKey = "");
    Task<bool> IsRunningOnVirtualEnvironment();
    Task<bool> IsRunningOnLaptop();
    Task<int> GetActiveScreens();
    Task<string> GetSystemInformation();
    Task<string> GetFingerprint();
    Task<DevicePlatformDto> GetDevicePlatform();
    Task<AllowedDevicesDto> GetCurrentDevice();
    Task<int> GetChannel();
    string GetAppDataDirectory();
    string GetCacheDirectory();
    bool HasInternetAccess();
    Task<Version> GetAppVersionAsync();
    Version GetAppVersion();
}

/// <summary>
/// A rio container: a vault holding a content, its tags and its files.
/// </summary>
public interface IContainerService
{
    bool Active { get; }
    long contentid { get; }
    string contentname { get; }
    string contenttitle { get; }
    long sortorder { get; }
    long contentkey { get; }
    long contenttype { get; }
    string filename { get; }
    long contentsize { get; }
    string extension { get; }
    string imageurl { get; }
    long durationinseconds { get; }
    string mimetype { get; }
    string displayname { get; }
    long publisherid { get; }
    string publishername { get; }
    string publisheremail { get; }
    bool allowedsecondscreen { get; }
    DateTimeOffset encryptiondate { get; }
    long contentlength { get; }
    long productid { get; }
    long productcode { get; }
    string productname { get; }
    string contactname { get; }
    string contactmobile { get; }
    string contactemail { get; }
    long eopens { get; }
    long ewatchtime { get; }
    long evalidity { get; }
    long opens { get; }
    string watchtime { get; }
    long validity { get; }
    long validityindays { get; }
    long tenantid { get; }
    long revision { get; }
    /// <summary>
    /// Init and Open both take a key. Open's readOnly defaults to false, so a caller opens for
    /// writing unless it passes true.
    /// </summary>
    void Init(string key);
    void Open(string filePath, string key, bool readOnly = false);
    Stream OpenFile(string fileName, string key, string password = "");
    Stream OpenFileEx(string fileName, string key);
    Stream CreateFileEx(string fileName);
    bool FileExists(string fileName);
    /// <summary>
    /// GetContentInfo, GetJsonInfo and GetStream take the container path as an argument rather than
    /// a file name inside an opened container.
    /// </summary>
    RioContentInfoDto GetContentInfo(string filePath, string fileName);
    s3jsonDto GetJsonInfo(string Filepath);
    /// <summary>
    /// Only GetStream is declared to return a nullable Stream, so callers must handle null here but
    /// not from OpenFile, OpenFileEx or CreateFileEx.
    /// </summary>
    Stream? GetStream(string filePath, string fileName);
    void Close(bool force = false);
    void DeleteFile(string fileName);
    RioProductDto GetProduct();
    int GetLibVer();
    void SetLibVer(int libVer);
}

public interface IDataService
{
    /// <summary>
    /// DataService matches all four ids together and returns null when no row matches.
    /// </summary>
    Task<Analytics21?> GetAnalytics21ById(int contentId, int productId, int userId, int activationId);
    Task<AnalyticsDetails21?> GetAnalyticsDetailsById(int contentId, int productId, int userId, int activationId);
    /// <summary>
    /// Adds the record, or updates it when it has an id, and returns its id.
    /// </summary>
    Task<int> SaveAnalyticsDetails(AnalyticsDetails21 analyticsDetails);
    /// <summary>
    /// DataService saves logs the same way as details: it inserts when _Id is 0, updates otherwise,
    /// and returns the resulting _Id.
    /// </summary>
    Task<int> SaveAnalyticsLog(AnalyticsLog21 analyticsLog);
    /// <summary>
    /// The watch time this device has debited for an activation, over all its contents.
    /// </summary>
    Task<long> WatchTimeInSecondsDebitForProductByActivationId(int activationId);
}

public interface IFilePlayerService
{
    Task<string> GetHtmlUri(string filePath, IContainerService containerService);
    Task<string> GetVideoUrl(string filePath, IContainerService containerService);
    Task<string> GetPdfUri(string filePath, IContainerService containerService);
    Task CloseAsync();
    Task<string> GetVideoMp4Url(string filePath, IContainerService containerService);
}

public interface IFilePickerService
{
    Task<FileDto> GetFileAsync(string title = "Please select a rio file", string filter = "");
    Task<List<FileDto>> GetFilesAsync();
    /// <summary>
    /// Recursive defaults to true and MaxFiles to 9999 when the caller gives neither.
    /// </summary>
    Task<List<FileDto>> GetFilesFromFolderAsync(bool Recursive = true, int MaxFiles = 9999);
    Task<string> GetFolderAsync();
    Task OpenLocalPdf(string filePath);
}

public interface IDownloadService
{
    /// <summary>
    /// Starting and resuming a download take the product as well as the content; pausing, stopping
    /// and removing need only the content.
    /// </summary>
    Task DownloadFile(RioContentDto contentDto, RioProductDto productDto);
    Task PauseDownload(RioContentDto contentDto);
    Task StopDownload(RioContentDto contentDto);
    Task RemoveFile(RioContentDto content);
    Task ResumeDownload(RioContentDto contentDto, RioProductDto productDto);
}

public interface IPlayerJSService
{
    Task<string> GetUrl(RioContentDto contentDto, RioProductDto productDto);
}

public interface IScreenService
{
    void CheckScreenMirroring();
}

public interface IExceptionHandler
{
    void Handle(Exception exception);
}

/// <summary>
/// Messages between the web UI and the app: a subscriber gets each payload published under its message.
/// </summary>
public interface IPubSubService
{
    /// <summary>
    /// In PubSubService the returned action removes this message and handler pair again; call it to
    /// stop receiving.
    /// </summary>
    Action Subscribe(string message, Func<object?, Task> handler);
    /// <summary>
    /// Hands the payload to each subscriber; the task ends when their handlers have.
    /// </summary>
    Task Publish(string message, object? payload = null);
}

public interface IPushNotificationService
{
    bool NotificationsSupported { get; }
    string Token { get; set; }
    Task<DeviceInstallationDto> GetDeviceInstallation();
    /// <summary>
    /// PushNotificationServiceBase implements this by building the installation with
    /// GetDeviceInstallation and posting it through IPushNotificationController.
    /// </summary>
    Task RegisterDevice(CancellationToken cancellationToken);
}

public interface IContentService
{
}

public interface IProductService
{
}
