using App.VideoPlayback;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Controllers;
using ObroZa.Client.Core.Controllers.PushNotification;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Client.Maui.Platforms.MacCatalyst;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared.Services.Contracts;
using ObroZa.Shared.Services.Implementations;
using Plugin.Maui.ScreenSecurity;

namespace ObroZa.Client.Maui;

public static class ClientMauiServiceCollectionExtensions
{
    /// <summary>
    /// The app's pages, page models and services.
    /// </summary>
    public static IServiceCollection AddClientMauiServices(this IServiceCollection services)
    {
        services.AddTransient<MainPage>();
        services.AddTransient<PlayVideoPage>();
        services.AddTransient<PlayAudioPage>();
        services.AddTransient<PlayVodPage>();
        services.AddTransient<ShowHtmlPage>();
        services.AddTransient<McqWebPage>();

        services.AddTransient<PlayVideoPageModel>();
        services.AddTransient<PlayVodPageModel>();
        services.AddTransient<McqWebPageModel>();
        services.AddTransient<ZoomPageModel>();
        services.AddTransient<WebPageViewModel>();

        services.AddSingleton<IStorageService, MauiStorageService>();
        services.AddSingleton<IBitDeviceCoordinator, MauiDeviceCoordinator>();
        services.AddSingleton<IPubSubService, PubSubService>();
        services.AddSingleton<IWindowEventsService, MauiWindowEventsService>();
        services.AddSingleton<IExceptionHandler, MauiExceptionHandler>();
        services.AddSingleton<IDownloadService, MauiDownloadService>();
        services.AddSingleton<IScreenService, ScreenCaptureService>();
        services.AddSingleton(ScreenSecurity.Default);
        services.AddTransient<IContainerService, MauiContainer2022Service>();
        services.AddTransient<IFilePlayerService, MauiFilePlayerService>();
        services.AddTransient<IFilePickerService, MauiFilePickerService>();
        services.AddTransient<IPlayerJSService, MauiJSService>();
        services.AddTransient<IDataService, DataService>();
        services.AddTransient<IAuthTokenProvider, AuthTokenProvider>();
        services.AddTransient<IContentService, ContentService>();
        services.AddTransient<IProductService, ProductService>();
        services.AddTransient<IContentController, ContentController>();
        services.AddTransient<IPushNotificationController, PushNotificationController>();
#if IOS || MACCATALYST
        services.AddSingleton<IPushNotificationService, ObroZa.Client.Maui.Platforms.MacCatalyst.Services.MacCatalystPushNotificationService>();
#endif
        services.AddKeyedTransient<HttpMessageHandler>(StringTable.Lookup(25543), (sp, key) => new HttpClientHandler());
        services.AddDbContextFactory<ClientAppDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(FileSystem.AppDataDirectory, "ClientApp.db")}"));

        return services;
    }
}
