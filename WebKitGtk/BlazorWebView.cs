/*
 * Hosts a Blazor app in a WebKit web view. Constructing the view hands it and the service provider
 * to a WebViewManager, which serves the app's files, bridges messages and starts the first
 * navigation.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading.Channels;
using System.Web;
using GLib;
using Gtk;
using Gio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.FileProviders;
using WebKit;
using Application = Gtk.Application;
using Task = System.Threading.Tasks.Task;

namespace WebKitGtk;

[UnsupportedOSPlatform("OSX")]
[UnsupportedOSPlatform("Windows")]
public class BlazorWebView : WebView
{
    private readonly WebViewManager _manager;

    public BlazorWebView(IServiceProvider serviceProvider)
    {
        // Throws if the provider has no BlazorWebViewOptions registered, because the manager
        // resolves them with GetRequiredService.
        _manager = new WebViewManager(this, serviceProvider);
    }
}
