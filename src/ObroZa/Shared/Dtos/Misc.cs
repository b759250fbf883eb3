namespace ObroZa.Shared.Dtos.RioExam
{
    public class ActiveExamDetailsDto
    {
        public RioProductDto ActiveProduct { get; set; }
        public RioContentDto ActiveContent { get; set; }
        public ExamAttemptListDto examAttemptList { get; set; }
    }

    public class ExamAttemptListDto
    {
        public List<ExamAttemptDto> ExamAttempts { get; set; } = new();
    }

    public class ExamAttemptDto
    {
        public int Id { get; set; }
        public int EStatus { get; set; }
    }
}

namespace ObroZa.Shared.Dtos.Content
{
    /// <summary>
    /// Asks the API for the stream link of a content of an activation on this device.
    /// </summary>
    public class Vod
    {
        public int ActivationId { get; set; }
        public int? ContentId { get; set; }
        public string DeviceKey { get; set; }
    }
}

namespace ObroZa.Shared.Dtos.Files
{
    public class FileDto
    {
        public string FilePath { get; set; }
    }
}

namespace ObroZa.Shared.Dtos.Download
{
    /// <summary>
    /// A stored unfinished download; its names match the downloader's package so JSON carries it over.
    /// </summary>
    public class DownloadPackageDto
    {
        public int _Id { get; set; }
        public int Id { get; set; }
        public string Address { get; set; }
        public string FileName { get; set; }
        public long TotalFileSize { get; set; }
        public long ReceivedBytesSize { get; set; }
        public double SaveProgress { get; set; }
    }
}

namespace ObroZa.Shared.Dtos.PushNotification
{
    public class DeviceInstallationDto
    {
        public string InstallationId { get; set; }
        public string Platform { get; set; }
        public string PushChannel { get; set; }
    }
}

namespace ObroZa.Shared.Dtos.Helpers
{
    public static class Utility
    {
        /// <summary>
        /// The local path in the downloads folder and the file name that a download address gives.
        /// </summary>
        public static string[] GetFilePathAndName(string url)
        {
            var fileName = Path.GetFileName(new Uri(url).LocalPath);
            return new[] { Path.Combine(AppConstants.DownloadsFolder, fileName), fileName };
        }
    }
}

namespace ObroZa.Shared.Models
{
    public enum DevicePlatformDto { Unknown, Android, iOS, MacCatalyst, WinUI }

    public enum AllowedDevicesDto { Unknown, Android, iOS, Mac, Windows, WindowsLaptop }
}

namespace ObroZa.Shared
{
    public class SharedAppSettings
    {
    }

    public static class IConfigurationExtensions
    {
        public static string GetApiServerAddress(this Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            return configuration["ApiServerAddress"];
        }
    }
}
