// Stand-in for the Mac host (no Apple SDK here): starts the app as AppDelegate and the window would,
// and acts as the web UI would, through the app's message service and registered services.
using System.Reflection;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls.Internals;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui;
using Plugin.Maui.ScreenSecurity;

namespace MacHost;

public sealed class HostApp
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public MauiApp MauiApp { get; private init; }
    public Application Application { get; private init; }
    public Window Window { get; private init; }
    public NavigationPage Navigation => (NavigationPage)Window.Page!;
    public Page Top => Navigation.CurrentPage;

    /// <summary>
    /// The alerts shown so far, as "title | message"; each is answered with its cancel button.
    /// </summary>
    public List<string> Alerts { get; } = new();

    public static HostApp Start(string dataFolder)
    {
        HostPlatform.Install(dataFolder);
        CoreGraphicsStub.CoreGraphicsHost.MapFor(typeof(MauiProgram).Assembly);
        CoreGraphicsStub.CoreGraphicsHost.Reset();
        var mauiApp = MauiProgram.CreateMauiApp();
        var services = new ServiceCollectionServiceProvider(mauiApp.Services);
        var context = new MauiContext(services);
        var application = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)((IApplication)application).CreateWindow(null);
        HostHandler.Attach(window, context);
        window.DescendantAdded += (_, e) => { if (e.Element is Page page && page.Handler is null) HostHandler.Attach(page, context); };
        HostHandler.Attach(window.Page!, context);
        HostHandler.Attach(((NavigationPage)window.Page!).CurrentPage, context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        var host = new HostApp { MauiApp = mauiApp, Application = application, Window = window };
        services.Host = host;
        return host;
    }

    private readonly Dictionary<Type, object> _services = new();

    /// <summary>
    /// The first object got for a type, kept for the whole run, as a web UI component keeps the service injected into it.
    /// </summary>
    public object Service(Type type) =>
        _services.TryGetValue(type, out var service) ? service : _services[type] = MauiApp.Services.GetRequiredService(type);

    public T Service<T>() where T : notnull => (T)Service(typeof(T));

    /// <summary>
    /// Publishes a message as the web UI would, then waits until the app has settled.
    /// </summary>
    public async Task Publish(string message, object? payload)
    {
        await Service<IPubSubService>().Publish(message, payload);
        await Settle();
    }

    /// <summary>
    /// Calls a registered service's method by name with JSON arguments; awaits it and gives its result.
    /// </summary>
    public async Task<object?> Call(string interfaceName, string methodName, JsonElement[] arguments)
    {
        var type = new[] { typeof(IPubSubService).Assembly, typeof(MauiProgram).Assembly, typeof(ObroZa.Shared.Dtos.AppConstants).Assembly }
            .SelectMany(a => a.GetTypes()).Single(t => t.IsInterface && t.Name == interfaceName);
        var service = Service(type);
        var method = type.GetMethods().Single(m => m.Name == methodName && m.GetParameters().Length == arguments.Length);
        // A service that the web UI would hand over (null in the JSON) is the one kept for its interface.
        var values = method.GetParameters().Select((p, i) => p.ParameterType.IsInterface && arguments[i].ValueKind == JsonValueKind.Null
            ? Service(p.ParameterType) : arguments[i].Deserialize(p.ParameterType, Json)).ToArray();
        var result = method.Invoke(service, values);
        if (result?.GetType().GetMethod("AsTask") is { } asTask) result = asTask.Invoke(result, null);
        if (result is Task task)
        {
            await task;
            result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        }
        await Settle();
        return result;
    }

    public async Task Back()
    {
        if (Navigation.Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
        await Settle();
    }

    /// <summary>
    /// Waits until what the app shows stops changing (at most ten seconds).
    /// </summary>
    public async Task Settle()
    {
        string last = Describe();
        for (int stable = 0, i = 0; stable < 3 && i < 100; i++)
        {
            await Task.Delay(100);
            var now = Describe();
            stable = now == last ? stable + 1 : 0;
            last = now;
        }
    }

    /// <summary>
    /// The page on top and what it shows.
    /// </summary>
    public string Describe()
    {
        var text = new StringBuilder($"page: {Top.GetType().Name} (stack {Navigation.Navigation.NavigationStack.Count}, screen protection {(Service<IScreenSecurity>().IsProtectionEnabled ? "on" : "off")})");
        foreach (var element in Descendants(Top))
        {
            switch (element)
            {
                case WebView web:
                    text.Append($"\n  web view {web.StyleId}: {(web.Source as UrlWebViewSource)?.Url}");
                    break;
                case MediaElement media:
                    text.Append($"\n  player {media.StyleId}: {media.Source} ({media.CurrentState})");
                    break;
                case BlazorWebView blazor:
                    foreach (var component in blazor.RootComponents)
                        text.Append($"\n  web UI {component.Selector}: {JsonSerializer.Serialize(component.Parameters, Json)}");
                    break;
            }
        }
        return text.ToString();
    }

    private static IEnumerable<IVisualTreeElement> Descendants(IVisualTreeElement element) =>
        element.GetVisualChildren().SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>
    /// The app's services, plus the alert display that the window asks for.
    /// </summary>
    private sealed class ServiceCollectionServiceProvider(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        public HostApp? Host { get; set; }

        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey)
        {
            if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(serviceKey, "Microsoft.Maui.Controls.DisplayAlert"))
                return (Func<Page, AlertArguments, Task<bool>>)((page, alert) =>
                {
                    var line = $"{alert.Title} | {alert.Message}";
                    Host?.Alerts.Add(line);
                    Console.WriteLine($"alert: {line}");
                    return Task.FromResult(false);
                });
            return (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
        }

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} keyed {serviceKey}.");
    }
}
