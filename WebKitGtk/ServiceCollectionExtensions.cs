/*
 * Registers the Blazor web view services plus the given options as a singleton, which the manager
 * later resolves.
 */
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;

namespace WebKitGtk;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddBlazorWebViewOptions(this IServiceCollection services, BlazorWebViewOptions options)
    {
        return services.AddBlazorWebView().AddSingleton(options);
    }
}
