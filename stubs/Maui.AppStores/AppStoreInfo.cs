// Stand-in for Maui.AppStores (not served here): a plain stand-in; the store's latest version is the APPSTORE_LATEST_VERSION setting.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;

namespace Maui.AppStores;

public interface IAppStoreInfo
{
    Task<bool> IsUsingLatestVersionAsync();
    Task<bool> OpenApplicationInStoreAsync();
}

public class AppStoreInfo : IAppStoreInfo
{
    public const string LatestVersionVariable = "APPSTORE_LATEST_VERSION";

    public static IAppStoreInfo Current { get; } = new AppStoreInfo();

    public Task<bool> IsUsingLatestVersionAsync()
    {
        var setting = Environment.GetEnvironmentVariable(LatestVersionVariable);
        if (string.IsNullOrWhiteSpace(setting) || !Version.TryParse(setting.Trim(), out var latest))
            return Task.FromResult(true); // no store answer: the running version counts as the latest
        return Task.FromResult(Full(RunningVersion()) >= Full(latest));
    }

    public async Task<bool> OpenApplicationInStoreAsync()
    {
        try
        {
            return await Launcher.Default.OpenAsync(new Uri("macappstore://" + AppInfo.Current.PackageName));
        }
        catch (NotImplementedException) // Essentials' NotImplementedInReferenceAssemblyException (internal)
        {
            return false; // plain net10.0: Essentials has no launcher, so no store page opens
        }
    }

    static Version RunningVersion()
    {
        try
        {
            return AppInfo.Current.Version;
        }
        catch (NotImplementedException) // Essentials' NotImplementedInReferenceAssemblyException (internal)
        {
            // plain net10.0: Essentials has no AppInfo; the entry assembly's version is the running one
            return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        }
    }

    // 1.2 and 1.2.0.0 are the same version here (System.Version would put 1.2 first).
    static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
