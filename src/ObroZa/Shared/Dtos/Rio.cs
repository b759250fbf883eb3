namespace ObroZa.Shared.Dtos;

/// <summary>
/// A product as activated for this user (Id is the activation).
/// </summary>
public class RioProductDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public int? TenantId { get; set; }
    public string Name { get; set; }
    public string ProductTitle { get; set; }
    public string ProductCode { get; set; }
    public bool IsExpired { get; set; }
    public DateTimeOffset ValidTo { get; set; }
    public int? UserId { get; set; }
    public string DeviceKey { get; set; }
    public int? SerialKeyOpens { get; set; }
    public float? SerialKeyWatchTime { get; set; }
    public int SerialKeyEWatchTimeType { get; set; }
    public int? SerialKeyTotalAllowedDuration { get; set; }
    public bool? SerialKeyAllowSecondScreen { get; set; }
    public int SerialKeyAccessStatus { get; set; }
    public List<int> SerialKeyItems { get; set; } = new();
    public string SerialKeySysInfo { get; set; }
    public string SerialKeyAllowedDevices { get; set; } = string.Empty;
}

public class RioContentDto
{
    public int? Id { get; set; }
    public int ProductId { get; set; }
    public string Name { get; set; }
    public int ContentKey { get; set; }
    public string Extension { get; set; }
    public long DurationInSeconds { get; set; }
    public long TotalWatchTimeInSeconds { get; set; }
    /// <summary>
    /// The product's watch-time credit in hours; zero means no product limit.
    /// </summary>
    public int ProductTotalAllowedDuration { get; set; }
    public string DownloadUrl { get; set; }
    public bool IsDownloadedfile { get; set; }
    public bool IsPaused { get; set; }
    public double DownloadPercentage { get; set; }
    public string DownloadStatus { get; set; }
    public bool ProgressVisibility { get; set; }
}

/// <summary>
/// What a rio file's content tags say about it.
/// </summary>
public class RioContentInfoDto
{
    public bool IsCorrupted { get; set; }
    public string ContentExtension { get; set; }
    public int ContentId { get; set; }
    public int ContentKey { get; set; }
    public long DurationInSeconds { get; set; }
    public int ProductId { get; set; }
    public int ProductCode { get; set; }
    public string ProductName { get; set; }
}

/// <summary>
/// The s3.json file of a rio container.
/// </summary>
public class s3jsonDto
{
}
