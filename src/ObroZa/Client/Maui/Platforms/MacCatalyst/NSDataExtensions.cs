using Foundation;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

public static class NSDataExtensions
{
    /// <summary>
    /// The push token's bytes as lowercase hex, the form the push service registers.
    /// </summary>
    public static string ToHexString(this NSData data) => Convert.ToHexString(data.ToArray()).ToLowerInvariant();
}
