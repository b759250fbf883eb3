/*
 * Counts the active displays on macOS by calling CoreGraphics' CGGetActiveDisplayList through
 * P/Invoke. The call gets a buffer with room for 16 display ids, and only the count it reports is
 * returned.
 */
using System.Runtime.InteropServices;

namespace ObroZa.Client.Maui.Validations;

/// <summary>
/// The displays CoreGraphics reports as active.
/// </summary>
public static class DisplayService
{
    [DllImport(
        "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGGetActiveDisplayList")]
    private static extern uint CGGetActiveDisplayList(uint maxDisplays, uint[] displays, out uint displayCount);

    public static int GetConnectedDisplays()
    {
        var displays = new uint[16];
        CGGetActiveDisplayList((uint)displays.Length, displays, out var displayCount);
        return (int)displayCount;
    }
}
