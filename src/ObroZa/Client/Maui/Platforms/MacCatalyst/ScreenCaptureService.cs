/*
 * Watches Mac display changes through CoreGraphics and logs, for each active display, whether it
 * mirrors another. The constructor registers a managed callback with CoreGraphics. Each
 * reconfiguration invokes that callback, which rescans the active displays through
 * CheckScreenMirroring; that method can also be called directly. Results go only to the console.
 */
using System.Runtime.InteropServices;
using ObroZa.Client.Core.Services.Contracts;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst;
public class ScreenCaptureService
    : IScreenService
{
    [DllImport(
        "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGDisplayRegisterReconfigurationCallback")]
    private static extern void CGDisplayRegisterReconfigurationCallback(DisplayReconfigurationCallback callback, nint context);

    [DllImport(
        "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGGetActiveDisplayList")]
    private static extern uint CGGetActiveDisplayList(uint maxDisplays, uint[] displays, out uint displayCount);

    [DllImport(
        "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGDisplayIsAsleep")]
    private static extern uint CGDisplayIsAsleep(uint display);

    [DllImport(
        "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGDisplayIsOnline")]
    private static extern uint CGDisplayIsOnline(uint display);

    [DllImport(
        "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/CoreGraphics.framework/CoreGraphics",
        EntryPoint = "CGDisplayMirrorsDisplay")]
    private static extern uint CGDisplayMirrorsDisplay(uint display);

    /// <summary>
    /// Held in a field so the delegate stays alive while CoreGraphics keeps its function pointer; a
    /// temporary could be collected by the garbage collector, and the native callback would then
    /// call into freed memory.
    /// </summary>
    private readonly DisplayReconfigurationCallback _displayReconfigurationCallback;

    public ScreenCaptureService()
    {
        _displayReconfigurationCallback = OnDisplayReconfigured;
        CGDisplayRegisterReconfigurationCallback(_displayReconfigurationCallback, System.IntPtr.Zero);
    }

    private void OnDisplayReconfigured(uint display, CGDisplayChangeSummaryFlags flags, nint userInfo)
    {
        System.Console.WriteLine("Display configuration changed");

        CheckScreenMirroring();
    }

    public void CheckScreenMirroring()
    {
        // Only the first 16 active displays are listed and checked.
        int maxDisplays = 16;

        uint[] displays = new uint[maxDisplays];

        CGGetActiveDisplayList((uint)maxDisplays, displays, out uint displayCount);

        for (int i = 0; i < displayCount; i++)
        {
            uint display = displays[i];

            // CoreGraphics returns nonzero for true, so displays that are asleep or offline are
            // skipped.
            if (CGDisplayIsAsleep(display) != 0 || CGDisplayIsOnline(display) == 0)
                continue;

            // A nonzero result is the ID of the display this one mirrors; zero means it mirrors
            // none.
            uint screenMirroring = CGDisplayMirrorsDisplay(display);
            if (screenMirroring != 0)
            {
                System.Console.WriteLine($"Display {display} is mirrored by screen: {screenMirroring}");
            }
            else
            {
                System.Console.WriteLine($"Display: {display} is not mirrored.");
            }
        }
    }

    /// <summary>
    /// Matches the CoreGraphics reconfiguration callback signature: the display ID, the change
    /// flags and the context pointer given at registration, which is zero here.
    /// </summary>
    private delegate void DisplayReconfigurationCallback(uint display, CGDisplayChangeSummaryFlags flags, nint userInfo);
}
