namespace ObroZa.Shared.Dtos;

/// <summary>
/// Values the app sets at start and reads everywhere.
/// </summary>
public static class AppConstants
{
    public static string Platform { get; set; } = string.Empty;
    public static string DeviceKey { get; set; } = string.Empty;
    public static int FreePort { get; set; }
    public static string DownloadsFolder { get; set; } = string.Empty;

    /// <summary>
    /// The vault library's runtime licence; none is shipped with this code.
    /// </summary>
    public static string RuntimeLicense22 { get; set; } = string.Empty;

    public const string STORAGE_KEY_USER = Keys.UserId;
    public const string STORAGE_KEY_NTP_TIME = "NtpTime";
}

public static class Keys
{
    /// <summary>
    /// The signed-in user's id; the key's digits are those of the looked-up string id 29319.
    /// </summary>
    public const string UserId = "29319";
}
