// Stand-in for the Downloader package (not served here): the download state types (package, status, event args).
namespace Downloader;

public enum DownloadStatus { None, Created, Running, Stopped, Paused, Completed, Failed }

/// <summary>State of one download; plain properties so it round-trips through JSON.</summary>
public class DownloadPackage
{
    public int Id { get; set; }
    public string Address { get; set; }
    /// <summary>Full local path of the target file.</summary>
    public string FileName { get; set; }
    public long TotalFileSize { get; set; }
    public long ReceivedBytesSize { get; set; }
    /// <summary>0..100.</summary>
    public double SaveProgress { get; set; }
    public DownloadStatus Status { get; set; }
    public bool IsSaveComplete { get; set; }
}

public class DownloadStartedEventArgs : EventArgs
{
    public string FileName { get; set; }
    public long TotalBytesToReceive { get; set; }
}
