// Compile-only stand-in for the Microsoft.AspNetCore.Components.WebView.Wpf package (not served
// here): the members the WPF program uses, with no browser behind them. On Windows the real
// package takes its place.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>
/// Stand-in for the WPF control that hosts Blazor components in WebView2.
/// </summary>
public class BlazorWebView : Control
{
    public string? HostPage { get; set; }

    public IServiceProvider? Services { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
}

public class BlazorWebViewInitializingEventArgs : EventArgs
{
    public string? UserDataFolder { get; set; }
}

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
    {
        return services.AddBlazorWebView();
    }

    public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services)
    {
        return services;
    }
}
