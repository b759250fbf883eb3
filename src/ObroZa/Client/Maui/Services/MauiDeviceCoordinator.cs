using Microsoft.Maui.Devices;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.Validations;
using ObroZa.Shared.Services.Contracts;
using ObroZa.Client.Maui;
using ObroZa.Shared.Models;
using Microsoft.Maui.ApplicationModel;
using System.Text;
using System.Runtime.InteropServices;
using ObroZa.Shared.Dtos;
using static Microsoft.Maui.ApplicationModel.Permissions;
using Microsoft.Maui.Storage;
#if IOS || MACCATALYST
using UIKit;
using VideoToolbox;
#endif
using App.VideoPlayback;


namespace ObroZa.Client.Maui.Services;


/// <summary>
/// Device service implementation for the native (MAUI) side of the app: theme sync-ing,
/// device identification and platform information.
/// </summary>
public partial class MauiDeviceCoordinator : IBitDeviceCoordinator
{


    [AutoInject] IStorageService storageService = default!;


    public double GetStatusBarHeight()
    {
        return 25;
    }



    public async Task ApplyTheme(bool isDark)
    {
        Application.Current!.UserAppTheme = isDark ? AppTheme.Dark : AppTheme.Light;

#if MACCATALYST
        var currentWindow = UIApplication.SharedApplication.Windows[0].WindowScene;

        if (currentWindow != null)
        {
            currentWindow.Titlebar.TitleVisibility = UITitlebarTitleVisibility.Hidden;
        }
#endif
    }

    public async Task<string> GetDeviceType()
    {
        return string.Format(StringTable.Lookup(25145), Environment.OSVersion.VersionString);
    }


    public async Task<string> GetDeviceId()
    {
        string deviceId = await storageService.GetItem("ObroZaDeviceId");

        if (string.IsNullOrEmpty(deviceId))
        {

            deviceId = Guid.NewGuid().ToString();

            await storageService.SetItem("ObroZaDeviceId", deviceId, true);

           
        }
        return deviceId;
    }



    public Task SetSecure(string secureKey = "")
    {


        return Task.CompletedTask;

    }

    public async Task<bool> IsRunningOnVirtualEnvironment()
    {
        return DeviceInfo.Current.DeviceType switch
        {
            DeviceType.Physical => false,
            DeviceType.Virtual => true,
            _ => false
        };
        

    }

    public async Task<bool> IsRunningOnLaptop()
    {
        return false;
    }

    public async Task<int> GetActiveScreens()
    {


        return DisplayService.GetConnectedDisplays();
    }

    private async Task<bool> IsDeviceConsideredCompatible()
    {
        var displayInfo = DeviceDisplay.MainDisplayInfo;

        return displayInfo.Width >= 2000 && displayInfo.Height >= 1200;
    }

    public async Task<string> GetSystemInformation()
    {
        var builder = new StringBuilder();

        builder.AppendLine($"{StringTable.Lookup(27892)}{DeviceInfo.Current.Model}");
        builder.AppendLine($"{StringTable.Lookup(27857)}{DeviceInfo.Current.Manufacturer}");
        builder.AppendLine($"{StringTable.Lookup(26837)}{DeviceInfo.Current.Name}");
        builder.AppendLine($"{StringTable.Lookup(25271)}{DeviceInfo.Current.VersionString}");
        builder.AppendLine($"{StringTable.Lookup(27865)}{DeviceInfo.Current.Idiom}");
        builder.AppendLine($"{StringTable.Lookup(27852)}{DeviceInfo.Current.Platform}");

        bool isVirtual = DeviceInfo.Current.DeviceType switch
        {
            DeviceType.Physical => false,
            DeviceType.Virtual => true,
            _ => false
        };

        builder.AppendLine($"{StringTable.Lookup(26794)}{isVirtual}");

        return builder.ToString();


    }

    public async Task<string> GetFingerprint()
    {
        return string.Empty;
    }

    public async Task<DevicePlatformDto> GetDevicePlatform()
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            return DevicePlatformDto.Android;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            return DevicePlatformDto.iOS;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Current.Platform == DevicePlatform.macOS)
        {
            return DevicePlatformDto.MacCatalyst;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            return DevicePlatformDto.WinUI;
        }


        return DevicePlatformDto.Unknown;
    }

    public async Task<AllowedDevicesDto> GetCurrentDevice()
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            return AllowedDevicesDto.Android;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            return AllowedDevicesDto.iOS;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Current.Platform == DevicePlatform.macOS)
        {
            return AllowedDevicesDto.Mac;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            if (await IsRunningOnLaptop() == false)
            {
                return AllowedDevicesDto.Windows;
            }
            return AllowedDevicesDto.WindowsLaptop;
        }

        return AllowedDevicesDto.Unknown;
    }

    public async Task<int> GetChannel()
    {
        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            return 3;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            return 5;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Current.Platform == DevicePlatform.macOS)
        {
            return 4;
        }

        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            if (await IsRunningOnLaptop())
            {
                return 2;
            }
            return 1;
        }

    
        return 0;
    }

    public string GetAppDataDirectory()
    {
        return FileSystem.AppDataDirectory;
    }

    public string GetCacheDirectory()
    {
        return FileSystem.CacheDirectory;
    }

    public bool HasInternetAccess()
    {

        return false;
    }

    public async Task<Version> GetAppVersionAsync()
    {
        return AppInfo.Version ?? new Version(5,0);

    }

    public Version GetAppVersion()
    {
        return AppInfo.Version ?? new Version(5, 0);
    }

   
  
}
