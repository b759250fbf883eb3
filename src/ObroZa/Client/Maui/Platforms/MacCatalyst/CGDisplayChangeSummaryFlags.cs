namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

/// <summary>
/// What changed in a display reconfiguration, as CoreGraphics passes it to the callback.
/// </summary>
[Flags]
public enum CGDisplayChangeSummaryFlags : uint
{
}
