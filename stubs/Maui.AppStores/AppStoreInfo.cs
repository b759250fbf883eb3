// Stand-in for Maui.AppStores (not served here): a plain stand-in; the store's latest version is the APPSTORE_LATEST_VERSION setting.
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
        // With no store answer, the running version counts as the latest.
        if (!Version.TryParse(Environment.GetEnvironmentVariable(LatestVersionVariable), out var latest))
            return Task.FromResult(true);
        return Task.FromResult(Full(AppInfo.Current.Version) >= Full(latest));
    }

    public Task<bool> OpenApplicationInStoreAsync() =>
        Launcher.Default.OpenAsync(new Uri("macappstore://" + AppInfo.Current.PackageName));

    // 1.2 and 1.2.0.0 are the same version here (System.Version would put 1.2 first).
    static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
