// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): plain registrations that add nothing, as there is no renderer here.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;

    public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services) => services;
}
