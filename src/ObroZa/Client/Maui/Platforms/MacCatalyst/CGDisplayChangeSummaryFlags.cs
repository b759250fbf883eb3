namespace ObroZa.Client.Maui.Platforms.MacCatalyst;

/// <summary>
/// What changed in a display reconfiguration, as CoreGraphics passes it to the callback.
/// </summary>
[Flags]
public enum CGDisplayChangeSummaryFlags : uint
{
    BeginConfiguration = 1 << 0,
    Moved = 1 << 1,
    SetMain = 1 << 2,
    SetMode = 1 << 3,
    Add = 1 << 4,
    Remove = 1 << 5,
    Enabled = 1 << 8,
    Disabled = 1 << 9,
    Mirror = 1 << 10,
    UnMirror = 1 << 11,
    DesktopShapeChanged = 1 << 12
}
