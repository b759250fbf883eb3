// Stand-in for the Mac host's platform (no Apple SDK here): the dispatcher, the handlers that give
// pages a place to show, and the MAUI Essentials services, which have no platform on plain net10.0.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;

namespace MacHost;

/// <summary>
/// Runs dispatched work at once. Its timers tick in real time when RealTime is set, and a test can step them.
/// </summary>
public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
    public static readonly HostDispatcher Instance = new();
    public static bool RealTime { get; set; }
    internal readonly List<HostTimer> Timers = new();

    /// <summary>
    /// IsDispatchRequired is always false and Dispatch runs the action inline on the calling
    /// thread. MAUI on Mac Catalyst instead queues work to the main thread when called from another
    /// thread.
    /// </summary>
    public bool IsDispatchRequired => false;
    public IDispatcher GetForCurrentThread() => this;
    public bool Dispatch(Action action) { action(); return true; }
    /// <summary>
    /// The delayed action runs on a thread-pool thread after the delay, not on the main thread as
    /// MAUI's dispatcher would run it.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
    public IDispatcherTimer CreateTimer() { var timer = new HostTimer(); lock (Timers) Timers.Add(timer); return timer; }

    /// <summary>
    /// Raises Tick on every running timer, the given number of times.
    /// </summary>
    public void Step(int ticks)
    {
        for (var i = 0; i < ticks; i++)
        {
            List<HostTimer> running;
            lock (Timers) running = Timers.Where(t => t.IsRunning).ToList();
            running.ForEach(t => t.RaiseTick());
        }
    }

    internal void StopAll() { lock (Timers) { Timers.ForEach(t => t.Stop()); Timers.Clear(); } }
}

public sealed class HostTimer : IDispatcherTimer
{
    private Timer? _timer;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    public void Start()
    {
        IsRunning = true;
        if (HostDispatcher.RealTime) _timer = new Timer(_ => RaiseTick(), null, Interval, Interval);
    }

    public void Stop() { IsRunning = false; _timer?.Dispose(); _timer = null; }

    internal void RaiseTick() { if (IsRunning) Tick?.Invoke(this, EventArgs.Empty); }
}

/// <summary>
/// A handler with no native view: it gives an element its MauiContext and completes navigation requests.
/// </summary>
public sealed class HostHandler : IViewHandler
{
    public IMauiContext MauiContext { get; private set; }
    public object PlatformView { get; } = new();
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => (IView)VirtualView;
    public bool HasContainer { get; set; }
    public object? ContainerView => null;
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null)
    {
        if (args is NavigationRequest request && VirtualView is IStackNavigation navigation)
            navigation.NavigationFinished(request.NavigationStack);
    }
    public void DisconnectHandler() { }
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => new(widthConstraint, heightConstraint);
    public void PlatformArrange(Rect frame) { }

    public static void Attach(IElement element, IMauiContext context)
    {
        var handler = new HostHandler();
        handler.SetMauiContext(context);
        handler.SetVirtualView(element);
        element.Handler = handler;
    }
}

/// <summary>
/// Installs the platform stand-ins; their setters are internal to MAUI Essentials, hence reflection.
/// </summary>
public static class HostPlatform
{
    /// <summary>
    /// What the next file or folder pick returns; `pick` sets it.
    /// </summary>
    public static string[] PickedPaths { get; set; } = Array.Empty<string>();

    /// <summary>
    /// What the launcher and browser were asked to open.
    /// </summary>
    public static List<string> Opened { get; } = new();

    public static void Install(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        DispatcherProvider.SetCurrent(HostDispatcher.Instance);
        HostDispatcher.Instance.StopAll();
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataFolder));
        Set(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(dataFolder, "AppData", "preferences.json")));
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
        Set(typeof(Launcher), "SetDefault", new HostLauncher());
        Set(typeof(Browser), "SetDefault", new HostBrowser());
        Set(typeof(FilePicker), "SetDefault", new HostFilePicker());
        // MainThread here reports every thread as the main one and runs BeginInvokeOnMainThread
        // work inline, rather than posting it to the UI thread.
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { (Func<bool>)(() => true), (Action<Action>)(action => action()) });
        var versionTracking = typeof(VersionTracking).Assembly.GetType("Microsoft.Maui.ApplicationModel.VersionTrackingImplementation")!;
        Set(typeof(VersionTracking), "SetDefault", Activator.CreateInstance(versionTracking, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new object[] { Preferences.Default, AppInfo.Current }, null)!);
        VersionTracking.Default.Track();
        CommunityToolkit.Maui.Storage.FolderPicker.Default = new HostFolderPicker();
    }

    private static void Set(Type type, string method, object value) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { value });
}

sealed class HostFileSystem(string dataFolder) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "Cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataFolder, "AppData")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>
/// Preferences kept as one JSON object in a file.
/// </summary>
sealed class HostPreferences(string file) : IPreferences
{
    /// <summary>
    /// Values live in this one JSON file, read and rewritten on every call, and not in the system's
    /// user defaults as MAUI keeps them on Mac.
    /// </summary>
    private Dictionary<string, JsonElement> Read() =>
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))! : new();

    private void Write(Dictionary<string, JsonElement> values) => File.WriteAllText(file, JsonSerializer.Serialize(values));

    private static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}:{key}";

    public bool ContainsKey(string key, string? sharedName = null) { lock (this) return Read().ContainsKey(Key(key, sharedName)); }

    public void Remove(string key, string? sharedName = null)
    {
        lock (this) { var values = Read(); values.Remove(Key(key, sharedName)); Write(values); }
    }

    public void Clear(string? sharedName = null)
    {
        lock (this) Write(sharedName is null ? new() : Read().Where(v => !v.Key.StartsWith(sharedName + ":")).ToDictionary());
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (this) { var values = Read(); values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value); Write(values); }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (this) return Read().TryGetValue(Key(key, sharedName), out var value) ? value.Deserialize<T>()! : defaultValue;
    }
}

sealed class HostDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// These are fixed values (model "Mac", version 14.0) where MAUI reads the running system.
    /// </summary>
    public string Model => "Mac";
    public string Manufacturer => "Apple";
    public string Name => Environment.MachineName;
    public string VersionString => "14.0";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.MacCatalyst;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.obroza.client";
    public string Name => "ObroZa";
    public string VersionString => Version.ToString();
    public Version Version => typeof(ObroZa.Client.Maui.MauiProgram).Assembly.GetName().Version!;
    public string BuildString => Version.Build.ToString();
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// The display is fixed at 2560 by 1600 at density 2 and the change event never fires, where
    /// MAUI reports the actual screen.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(2560, 1600, 2, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

sealed class HostLauncher : ILauncher
{
    /// <summary>
    /// Nothing is launched: every URI counts as openable, and each request is only recorded in
    /// Opened and printed, where MAUI hands it to the system.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());
    public Task<bool> OpenAsync(OpenFileRequest request) => Open(request.File.FullPath);
    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());

    internal static Task<bool> Open(string what)
    {
        HostPlatform.Opened.Add(what);
        Console.WriteLine($"open: {what}");
        return Task.FromResult(true);
    }
}

sealed class HostBrowser : IBrowser
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => HostLauncher.Open(uri.ToString());
}

sealed class HostFilePicker : IFilePicker
{
    /// <summary>
    /// No dialog is shown. The first of PickedPaths is returned, or null when it is empty, and
    /// PickMultipleAsync gives them all.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null) =>
        Task.FromResult(HostPlatform.PickedPaths.Select(p => new FileResult(p)).FirstOrDefault());

    public Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) =>
        Task.FromResult<IEnumerable<FileResult?>>(HostPlatform.PickedPaths.Select(p => new FileResult(p)).ToList());
}

sealed class HostFolderPicker : CommunityToolkit.Maui.Storage.IFolderPicker
{
    public Task<CommunityToolkit.Maui.Storage.FolderPickerResult> PickAsync(CancellationToken cancellationToken = default)
    {
        var path = HostPlatform.PickedPaths.FirstOrDefault();
        return Task.FromResult(path is null
            ? new CommunityToolkit.Maui.Storage.FolderPickerResult(null, new OperationCanceledException("No folder was picked."))
            : new CommunityToolkit.Maui.Storage.FolderPickerResult(new(path, Path.GetFileName(path)), null));
    }
}
