// Stand-in for Apple's CoreGraphics framework: maps the app's CoreGraphics DllImports to libcoregraphics.so and lets the host change the displays.
using System.Reflection;
using System.Runtime.InteropServices;

namespace CoreGraphicsStub;

public static class CoreGraphicsHost
{
    public const string LibraryFileName = "libcoregraphics.so";

    private static readonly HashSet<Assembly> Mapped = new();
    private static readonly Lazy<IntPtr> Library =
        new(() => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, LibraryFileName)));

    static CoreGraphicsHost() => MapFor(typeof(CoreGraphicsHost).Assembly);

    /// <summary>Makes every DllImport of <paramref name="assembly"/> whose library name contains "CoreGraphics" load libcoregraphics.so.</summary>
    public static void MapFor(Assembly assembly)
    {
        lock (Mapped)
        {
            if (!Mapped.Add(assembly)) return;
            NativeLibrary.SetDllImportResolver(assembly, (name, _, _) =>
                name.Contains("CoreGraphics", StringComparison.Ordinal) ? Library.Value : IntPtr.Zero);
        }
    }

    /// <summary>Sets displays 1..count; mirrorOf[i] is the id display i+1 mirrors (0 = none, missing = none).
    /// Every registered reconfiguration callback is then called once per display.</summary>
    public static void SetDisplays(uint count, params uint[] mirrorOf)
    {
        uint[]? mirrors = null;
        if (mirrorOf is { Length: > 0 })
        {
            mirrors = new uint[Math.Max(count, (uint)mirrorOf.Length)];
            mirrorOf.CopyTo(mirrors, 0);
        }
        HostSetDisplays(count, mirrors);
    }

    /// <summary>One display and no callbacks, as when a new app starts.</summary>
    public static void Reset() => HostReset();

    [DllImport("CoreGraphics")]
    private static extern void HostSetDisplays(uint count, uint[]? mirrorOf);

    [DllImport("CoreGraphics")]
    private static extern void HostReset();
}
