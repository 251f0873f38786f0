using System.Diagnostics.CodeAnalysis;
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
using Uri = System.Uri;

namespace WebKitGtk;

[UnsupportedOSPlatform("OSX")]
[UnsupportedOSPlatform("Windows")]
internal class WebViewManager : Microsoft.AspNetCore.Components.WebView.WebViewManager
{
    private static readonly Uri BaseUri = new("app://localhost/");
    private const string Scheme = "app";
    private readonly WebView _webView;
    private readonly Func<Uri, Task>? _openExternally;
    private readonly string _relativeHostPath;
    private readonly ILogger<WebViewManager>? _logger;
    private readonly Task _sendPump;
    /// <summary>
    /// Only the pump reads, while SendMessage may be called from several threads. Because the
    /// channel is unbounded, a write fails only after the writer has been completed during
    /// disposal.
    /// </summary>
    private readonly Channel<string> _sendQueue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false
    });

    public WebViewManager(WebView webView, IServiceProvider serviceProvider)
        : this(webView, serviceProvider, serviceProvider.GetRequiredService<BlazorWebViewOptions>())
    { }

    private WebViewManager(WebView webView, IServiceProvider serviceProvider, BlazorWebViewOptions options) : base(serviceProvider,
        Dispatcher.CreateDefault(),
        BaseUri,
        new PhysicalFileProvider(options.ContentRoot),
        new JSComponentConfigurationStore(),
        options.RelativeHostPath)
    {
        _relativeHostPath = options.RelativeHostPath;
        var rootComponent = options.RootComponent;
        _logger = serviceProvider.GetService<ILogger<WebViewManager>>();
        _webView = webView;
        _openExternally = options.OpenExternally;
        // Started before any message can be sent, so scripts queued from this point on always have
        // a reader.
        _sendPump = Task.Run(PumpSendQueueAsync);

        if (_webView.WebContext is null)
        {
            throw new Exception("WebView.WebContext is null");
        }

        _webView.WebContext.RegisterUriScheme(Scheme, HandleUriScheme);

        // Set up the root component to be attached as soon as the Blazor runtime is ready
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // The dispatcher task is discarded, so a failure here is logged instead of surfacing
            // anywhere else.
            try
            {
                await AddRootComponentAsync(rootComponent, "#app", ParameterView.Empty);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex,
                    "Failed to add root component {Component} to #app; webview will be blank",
                    rootComponent.Name);
            }
        });

        // Configure the webview
        var allowedOrigins = new[] { $"{Scheme}://{BaseUri.Host}/*" };
        var userContent = webView.GetUserContentManager();
        // Runs in the page's own world. sendMessage hands the message to the bridge world through
        // postMessage, and __dispatchMessageCallback, which SendMessage invokes, fans each
        // incoming message out to every callback registered through receiveMessage.
        userContent.AddScript(
            UserScript.New("""
                    window.__receiveMessageCallbacks = [];

                    window.__dispatchMessageCallback = function(message) {
                        window.__receiveMessageCallbacks.forEach(function(callback) { callback(message); });
                    };

                    window.external = {
                        sendMessage: function(message) {
                            window.postMessage({ __welbetorBridge: message }, "/");
                        },
                        receiveMessage: function(callback) {
                            window.__receiveMessageCallbacks.push(callback);
                        }
                    };
                """,
                UserContentInjectedFrames.TopFrame,
                UserScriptInjectionTime.Start,
                allowedOrigins, []));

        // Runs in the separate "welbetor-bridge" world, which owns the native message handler;
        // page script can reach it only through window.postMessage, and only a trusted event from
        // the same window with a string payload is forwarded.
        userContent.AddScript(
            UserScript.NewForWorld("""
                    window.addEventListener("message", function(event) {
                        if (!event.isTrusted || event.source !== window || event.data === null
                            || typeof event.data !== "object" || typeof event.data.__welbetorBridge !== "string") {
                            return;
                        }
                        window.webkit.messageHandlers.webview.postMessage(event.data.__welbetorBridge);
                    });
                """, UserContentInjectedFrames.TopFrame,
                UserScriptInjectionTime.Start,
                "welbetor-bridge",
                allowedOrigins, []));

        // Connected for the "webview" handler name, the same name registered below and called by
        // the bridge script. A message is dropped when the view's current URI does not parse as
        // absolute.
        UserContentManager.ScriptMessageReceivedSignal.Connect(userContent, (_, signalArgs) =>
        {
            if (Uri.TryCreate(_webView.GetUri(), UriKind.Absolute, out var webViewUri))
            {
                // To ensure only our local HTML file (and hence only our bundled JS file) can send messages,
                // verify the message comes from the URI we think it does
                MessageReceived(webViewUri, signalArgs.Value.ToString());
            }
        }, true, "webview");

        // Registers the handler in the "welbetor-bridge" world only, so
        // window.webkit.messageHandlers.webview exists there and not in the page's world.
        if (!userContent.RegisterScriptMessageHandler("webview", "welbetor-bridge"))
        {
            throw new Exception("Could not register script message handler");
        }

        // Route new-window links to the OS and keep the main frame on app://
        webView.OnDecidePolicy += (_, args) => DecidePolicy(args.Decision, args.DecisionType);

        Navigate("/");
    }

    private void HandleUriScheme(URISchemeRequest request)
    {
        if (request.GetScheme() != Scheme)
        {
            _logger?.LogError($"Invalid scheme \"{request.GetScheme()}\"");
            FinishWithError(request, $"Invalid scheme \"{request.GetScheme()}\"");
            return;
        }

        var uri = request.GetUri();
        // Only the bare root is mapped to the host page. Any other path is looked up as given.
        if (request.GetPath() == "/")
        {
            uri += _relativeHostPath;
        }

        _logger?.LogDebug($"Fetching \"{uri}\"");

        try
        {
            if (TryGetResponseContent(uri, false,
                    out var statusCode, out var statusMessage, out var content, out var headers))
            {
                // Buffering the whole response gives the exact length that Finish needs.
                using var memoryStream = new MemoryStream();
                using (content)
                {
                    content.CopyTo(memoryStream);
                }
                // GetBuffer can be larger than the data written, so it is sliced to Length. For
                // example, 10 bytes in a 256-byte buffer yield 10 bytes.
                using var bytes = Bytes.New(memoryStream.GetBuffer().AsSpan(..(int)memoryStream.Length));
                using var inputStream = MemoryInputStream.NewFromBytes(bytes);
                request.Finish(inputStream, memoryStream.Length, headers["Content-Type"]);
            }
            else
            {
                _logger?.LogWarning($"Failed to serve \"{uri}\". {statusCode} - {statusMessage}");
                FinishWithError(request, $"{statusCode} {statusMessage}: {uri}");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError("Exception serving \"" + uri + "\": " + ex.Message);
            try
            {
                FinishWithError(request, ex.Message);
            }
            catch
            {
                // UriRequest may already be cancelled by webkit.
            }
        }
    }

    /// <summary>
    /// Returns true when the decision has been handled by ignoring it, and false to leave WebKit's
    /// default behaviour in place.
    /// </summary>
    private bool DecidePolicy(PolicyDecision decision, PolicyDecisionType decisionType)
    {
        // New windows never open inside the view. A user-initiated click on an http or https link
        // goes to OpenExternally, while script-opened windows or other schemes such as mailto are
        // just ignored.
        if (decisionType == PolicyDecisionType.NewWindowAction
            && decision is NavigationPolicyDecision navDecision)
        {
            var action = navDecision.GetNavigationAction();
            if (action.IsUserGesture()
                && Uri.TryCreate(action.GetRequest().GetUri(), UriKind.Absolute, out var target)
                && (target.Scheme is "http" or "https"))
            {
                // Not awaited, so the policy callback returns at once. When no opener is
                // configured, nothing happens.
                _ = _openExternally?.Invoke(target);
            }

            decision.Ignore();
            return true;
        }

        // Never let the page itself get redirected away from app://host
        if (decisionType == PolicyDecisionType.Response
            && decision is ResponsePolicyDecision responseDecision
            && responseDecision.IsMainFrameMainResource())
        {
            var target = responseDecision.GetRequest().GetUri();
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)
                || uri.Scheme != Scheme
                || uri.Host != BaseUri.Host)
            {
                _logger?.LogWarning($"Blocked main-frame navigation to \"{target}\"");
                decision.Ignore();
                return true;
            }
        }

        return false;
    }

    private static void FinishWithError(URISchemeRequest request, string message)
    {
        // Wraps the message in WebKit's network error domain so the page sees a failed load
        // carrying that text.
        var error = Error.NewLiteral(WebKit.Functions.NetworkErrorQuark(), 399, message);
        request.FinishError(error);
    }

    /// <summary>
    /// Called by the base manager's Navigate with the URI already resolved against BaseUri.
    /// </summary>
    protected override void NavigateCore(Uri absoluteUri)
    {
        _logger?.LogDebug($"Navigating to \"{absoluteUri}\"");
        _webView.LoadUri(absoluteUri.ToString());
    }

    protected override void SendMessage(string message)
    {
        // The message is escaped into a JavaScript string literal, so a message a"b becomes
        // __dispatchMessageCallback("a\"b").
        var script = $"__dispatchMessageCallback(\"{HttpUtility.JavaScriptStringEncode(message)}\")";
        _logger?.LogDebug($"Dispatching `{script}`");
        // Queued rather than evaluated here, because the pump must move each script onto the GLib
        // main thread.
        if (!_sendQueue.Writer.TryWrite(script))
        {
            _logger?.LogDebug("Send queue closed, dropped message");
        }
    }

    private async Task PumpSendQueueAsync()
    {
        await foreach (var script in _sendQueue.Reader.ReadAllAsync())
        {
            try
            {
                // The pump runs on the thread pool, so the web view is called on the GLib main
                // thread. Each script is awaited before the next, keeping delivery in order; a
                // failure is logged and the pump moves on.
                var evaluation = new Task<Task>(() => _webView.EvaluateJavascriptAsync(script));
                // Returning false removes the idle source after it runs, so each script is
                // evaluated once.
                GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
                {
                    evaluation.RunSynchronously();
                    return false;
                });
                // The outer await waits for the idle callback to start the evaluation, and the
                // inner await waits for the JavaScript evaluation itself to complete.
                await await evaluation;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to dispatch message to webview");
            }
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        // Completing the writer lets ReadAllAsync finish once the scripts already queued have been
        // dispatched, so the pump ends before the base manager is disposed.
        _sendQueue.Writer.TryComplete();
        if (_sendPump is not null)
        {
            await _sendPump;
        }

        await base.DisposeAsyncCore();
    }

    private class InputStream(nint ptr, bool ownedRef) : Gio.InputStream(new Gio.Internal.InputStreamHandle(ptr));
}
