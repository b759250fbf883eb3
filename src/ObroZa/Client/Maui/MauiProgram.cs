using System;
using System.Linq;
using System.Net.Http;
using App.VideoPlayback;
#if IOS || MACCATALYST
using Foundation;
#endif
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using ObroZa.Client.Core;
using ObroZa.Client.Maui.Services;
using ObroZa.Shared;
using ObroZa.Shared.Services;
using Microsoft.EntityFrameworkCore;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services.Contracts;
#if IOS || MACCATALYST
using UIKit;
using WebKit;
#endif

namespace ObroZa.Client.Maui;

public static class MauiProgram
{
  public static MauiApp CreateMauiApp()
  {
    MauiAppBuilder builder = MauiApp.CreateBuilder();
    builder.UseMauiApp<ClientApplication>();
    builder.Configuration.AddJsonStream(typeof(MauiProgram).Assembly.GetManifestResourceStream("appsettings.json")!);
    builder.ConfigureServices();
#if IOS || MACCATALYST
    AppendBlazorWebViewMapping();
#endif

    MauiApp mauiApp = builder.Build();
    using (ClientAppDbContext dbContext = mauiApp.Services.GetRequiredService<IDbContextFactory<ClientAppDbContext>>().CreateDbContext())
    {
      dbContext.Database.EnsureCreated();
    }
    Routes.PubSubService = mauiApp.Services.GetRequiredService<IPubSubService>();
    return mauiApp;
  }

#if IOS || MACCATALYST
  private static void AppendBlazorWebViewMapping()
  {
    BlazorWebViewHandler.BlazorWebViewMapper.AppendToMapping(StringTable.Lookup(25379), (handler, webView) =>
    {
      WKWebView platformWebView = handler.PlatformView;

      platformWebView.NavigationDelegate = new CustomWKNavigationDelegate();
      platformWebView.Configuration.AllowsInlineMediaPlayback = true;
      platformWebView.BackgroundColor = UIColor.Clear;
      platformWebView.ScrollView.Bounces = false;
      platformWebView.Opaque = false;

      if (BuildConfiguration.IsDebug())
      {
        if ((DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst && DeviceInfo.Current.Version >= new Version(13, 3))
          || (DeviceInfo.Current.Platform == DevicePlatform.iOS && DeviceInfo.Current.Version >= new Version(16, 4)))
        {
          platformWebView.SetValueForKey(NSObject.FromObject(true), new NSString(StringTable.Lookup(25491)));
        }
      }
    });
  }
#endif

  public static void ConfigureServices(this MauiAppBuilder builder)
  {
    IServiceCollection services = builder.Services;
    ConfigurationManager configuration = builder.Configuration;

    services.AddMauiBlazorWebView();

    if (BuildConfiguration.IsDebug())
    {
      services.AddBlazorWebViewDeveloperTools();
    }

    Uri.TryCreate(builder.Configuration.GetApiServerAddress(), UriKind.Absolute, out Uri url);

    services.AddTransient(sp =>
    {
      HttpMessageHandler httpMessageHandler = sp.GetRequiredKeyedService<HttpMessageHandler>(StringTable.Lookup(25543));
      return new HttpClient(httpMessageHandler) { BaseAddress = url };
    });

    builder.Logging.AddConfiguration(configuration.GetSection(StringTable.Lookup(25582)));

    if (BuildConfiguration.IsDebug())
    {
      builder.Logging.AddDebug();
    }

    builder.Logging.AddConsole();

    if (OperatingSystem.IsWindows())
    {
      builder.Logging.AddEventLog();
    }

    builder.Logging.AddEventSourceLogger();

    builder.Logging.AddApplicationInsights(telemetryConfiguration =>
    {
      telemetryConfiguration.TelemetryInitializers.Add(new MauiTelemetryInitializer());
      telemetryConfiguration.ConnectionString = configuration[StringTable.Lookup(25296)];
    }, option => option.IncludeScopes = true);

    services.AddClientMauiServices();

    services.AddOptions<SharedAppSettings>().Bind(configuration).ValidateOnStart();
    services.AddOptions<ClientAppSettings>().Bind(configuration).ValidateOnStart();

    services.AddTransient(sp => sp.GetRequiredService<IOptionsSnapshot<SharedAppSettings>>().Value);
    services.AddTransient(sp => sp.GetRequiredService<IOptionsSnapshot<ClientAppSettings>>().Value);

#if IOS || MACCATALYST
    builder.ConfigureLifecycleEvents(lifecycle =>
    {
      lifecycle.AddiOS(iOS =>
      {
        iOS.FinishedLaunching((app, options) => HandleUserActivity(app.UserActivity));
        iOS.ContinueUserActivity((application, userActivity, completionHandler) => HandleUserActivity(userActivity));

        if (OperatingSystem.IsIOSVersionAtLeast(13) || OperatingSystem.IsMacCatalystVersionAtLeast(13))
        {
          iOS.SceneWillConnect((scene, session, connectionOptions) =>
          {
            NSUserActivity[] userActivities = connectionOptions.UserActivities.ToArray();
            HandleUserActivity(userActivities.FirstOrDefault(x => x.ActivityType == (string)NSUserActivityType.BrowsingWeb));
          });
          iOS.SceneContinueUserActivity((scene, userActivity) => HandleUserActivity(userActivity));
        }
      });
    });
#endif
  }

#if IOS || MACCATALYST
  internal static bool HandleUserActivity(NSUserActivity userActivity)
  {
    if (userActivity != null
      && userActivity.ActivityType == (string)NSUserActivityType.BrowsingWeb
      && userActivity.WebPageUrl != null)
    {
      string link = userActivity.WebPageUrl.Path + StringTable.Lookup(25595) + userActivity.WebPageUrl.Query;
      _ = Routes.OpenUniversalLink(link);
      return true;
    }

    return false;
  }

  public class CustomWKNavigationDelegate : WKNavigationDelegate
  {
    public override void DecidePolicy(WKWebView webView,
      WKNavigationAction navigationAction,
      WKWebpagePreferences preferences,
      Action<WKNavigationActionPolicy, WKWebpagePreferences> decisionHandler)
    {
      if (decisionHandler != null)
      {
        // A tapped link opens in the browser only, not in the web view as well.
        decisionHandler.Invoke(navigationAction.NavigationType == WKNavigationType.LinkActivated ? WKNavigationActionPolicy.Cancel : WKNavigationActionPolicy.Allow, preferences);
      }

      if (navigationAction.NavigationType == WKNavigationType.LinkActivated)
      {
        Browser.OpenAsync((Uri)navigationAction.Request.Url);
      }
    }
  }
#endif
}
