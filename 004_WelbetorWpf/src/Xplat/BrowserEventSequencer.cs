using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Welbetor.Common;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.Configuration;
using RenderGet.Core;

namespace Welbetor.Wpf.Xplat;
/// <summary>
/// Drives one page load: hooks WebView2 events, injects the token header and basic credentials,
/// waits for the document and then the network to settle, and stores a result in the shared state.
/// Disposing it also disposes that state.
/// </summary>
internal class BrowserEventSequencer : IDisposable
{
	/// <summary>
	/// The network counts as idle only once no tracked request is pending and this many
	/// milliseconds have passed since the last one finished.
	/// </summary>
	private const int IDLE_GRACE_PERIOD_MS = 500; // wait more than 500ms without activity

	Microsoft.Web.WebView2.Wpf.WebView2? webView2;
	BrowserWindowState bws;
	private bool disposed = false;
	// Track main (top-level) frame id for idle detection. Subframes (often ads / analytics iframes
	// or service worker internals) can keep network busy indefinitely causing full page timeouts.
	// We'll ignore requests originating from any frame other than the first main frame we observe.
	private string? mainFrameId;
	// Track DevTools Protocol network event subscriptions for cleanup in Dispose
	private readonly List<(string eventName, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceiver? receiver, EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs> handler)> networkEventHandlers;
	/// <summary>
	/// Constructor for a sequencer.  A sequencer only works at the time
	/// of window loading, so the client may be waiting for a window to open.
	/// </summary>
	/// <param name="webView2"></param>
	/// <param name="bws"></param>
	public BrowserEventSequencer(Microsoft.Web.WebView2.Wpf.WebView2 webView2, BrowserWindowState bws)
	{
		(this.webView2, this.bws) = (webView2, bws);
		// Closing the window disposes this sequencer, which in turn disposes the window state.
		this.bws.GetWindow().Closed += this.WindowClosed;
		// Receivers start null and are filled in only when idle tracking is enabled; Dispose skips
		// null entries.
		this.networkEventHandlers = new()
		{
			("Network.requestWillBeSent", null, this.OnRequestWillBeSent),
			("Network.responseReceived", null, this.OnResponseReceived),
			("Network.loadingFinished", null, this.OnLoadingFinished),
			("Network.loadingFailed", null, this.OnLoadingFailed),
		};
	}

	/// <summary>
	/// Implementation of the protocol sequence in detail for webview2.
	/// </summary>
	/// <returns></returns>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public async Task InitializeWebview()
	{
		RenderGetOptions rgo = this.bws.GetRenderGetOptions();

		// Ensure webView2 is not null before UI operations
		if (webView2 == null)
		{
			return;
		}

		// CoreWebView2 is null until this completes, so every setting and subscription below must
		// come after it.
		await webView2.EnsureCoreWebView2Async();

		if (rgo.userAgent != null && rgo.userAgent != String.Empty)
		{
			webView2.CoreWebView2.Settings.UserAgent = rgo.userAgent;
		}

		// Enable network tracking for idle detection if configured
		if (rgo.timeoutPostJsRenderedReady > 0)
		{
			// Dispose checks this flag before detaching DevTools receivers and disabling the
			// Network domain.
			this.idleTrackingEnabled = true;
			this.idleLastNetworkActivity = DateTime.Now;
			// Initialize DevTools Protocol event receivers for network tracking
			for (int i = 0; i < this.networkEventHandlers.Count; i++)
			{
				var (eventName, _, eventHandler) = this.networkEventHandlers[i];
				var receiver = webView2.CoreWebView2.GetDevToolsProtocolEventReceiver(eventName);
				receiver.DevToolsProtocolEventReceived += eventHandler;
				// The tuple is written back so Dispose can detach from the same receiver instance.
				this.networkEventHandlers[i] = (eventName, receiver, eventHandler);
			}
			// DevTools network events arrive only after the Network domain is enabled.
			await webView2.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
		}

		// Started before navigation so the overall limit covers the whole load; the task finishes
		// early once the state is marked completed.
		Task<bool> timeoutMonitor = this.WebviewTimeoutMonitor();

		// Add a filter to catch all resource requests
		webView2.CoreWebView2.AddWebResourceRequestedFilter("*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
		webView2.CoreWebView2.BasicAuthenticationRequested += HandleBasicAuthenticationRequested;
		webView2.CoreWebView2.WebResourceRequested += HandleWebResourceRequested;
		webView2.NavigationCompleted += HandleNavigationCompleted;
		webView2.CoreWebView2.WebResourceResponseReceived += HandleWebResourceResponseReceived;

		// The timer starts before Source is set so the measured time includes the entire
		// navigation.
		this.bws.RequestTimerStart();
		webView2.Source = rgo.uri;
		await timeoutMonitor;
	}

	/// <summary>
	/// Safely extract a string property from a DevTools Protocol JSON element.
	/// Returns null if the property doesn't exist or cannot be converted to a string.
	/// </summary>
	private static string? GetStringProperty(JsonElement element, string propertyName, string? nestedProperty = null)
	{
		if (!element.TryGetProperty(propertyName, out JsonElement propElement))
		{
			return null;
		}

		if (nestedProperty != null)
		{
			if (!propElement.TryGetProperty(nestedProperty, out JsonElement nestedElement))
			{
				return null;
			}
			if (nestedElement.ValueKind != JsonValueKind.String)
			{
				return null;
			}
			return nestedElement.GetString();
		}

		if (propElement.ValueKind != JsonValueKind.String)
		{
			return null;
		}
		return propElement.GetString();
	}

	private void OnRequestWillBeSent(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs ev)
	{
		// A missing requestId maps to "unknown", so requests without an id share one entry in the
		// pending dictionary.
		using var doc = System.Text.Json.JsonDocument.Parse(ev.ParameterObjectAsJson);
		var root = doc.RootElement;
		var frameId = GetStringProperty(root, "frameId");
		// documentURL exists on every request; if it's the first one we see and it's absolute, treat as main frame.
		var docUrl = GetStringProperty(root, "documentURL");

		var requestId = GetStringProperty(root, "requestId") ?? "unknown";
		var requestUrl = GetStringProperty(root, "request", "url") ?? "unknown";
		// The first request carrying a documentURL and a non-empty frameId fixes the main frame
		// for the rest of the load.
		if (mainFrameId == null && docUrl != null && !string.IsNullOrEmpty(frameId))
		{
			mainFrameId = frameId;
		}
		// If a main frame was captured (from mainFrameId) and incoming frame isn't it, skip.
		if (!string.IsNullOrEmpty(frameId) && frameId != mainFrameId)
			return;

		// Network activity started. A redirect sends the same id again; it is counted only once,
		// as the later finish event decrements only once.
		if (this.idlePendingRequests.TryAdd(requestId, requestUrl))
		{
			Interlocked.Increment(ref this.idleActiveRequests);
		}
	}

	private void OnResponseReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
	{
		// Response received - no action needed here as we already track requests in requestWillBeSent
	}

	private void OnLoadingFinished(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
	{
		using var doc = System.Text.Json.JsonDocument.Parse(e.ParameterObjectAsJson);
		var root = doc.RootElement;
		var requestId = GetStringProperty(root, "requestId") ?? "unknown";

		// Only ids that were counted are removed and decremented, which keeps the active count
		// from going below the number of pending entries.
		if (this.idlePendingRequests.TryRemove(requestId, out _))
		{
			Interlocked.Decrement(ref this.idleActiveRequests);
			this.idleLastNetworkActivity = DateTime.Now;
		}
	}

	private void OnLoadingFailed(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
	{
		using var doc = System.Text.Json.JsonDocument.Parse(e.ParameterObjectAsJson);
		var root = doc.RootElement;
		var requestId = GetStringProperty(root, "requestId") ?? "unknown";

		if (this.idlePendingRequests.TryRemove(requestId, out _))
		{
			Interlocked.Decrement(ref this.idleActiveRequests);
			this.idleLastNetworkActivity = DateTime.Now;
		}
	}

	/// <summary>
	/// Wait for network to become idle (no active requests for a grace period).
	/// </summary>
	/// <param name="maxWaitSeconds">Maximum time to wait for idle state</param>
	private async Task WaitForNetworkIdle(double maxWaitSeconds)
	{
		// Ensure we have at least some network activity baseline
		this.idleLastNetworkActivity = DateTime.Now;
		// The wait starts from now rather than from the last real activity, so the shortest
		// possible wait is the full grace period.
		var idleWatch = System.Diagnostics.Stopwatch.StartNew();
		int iterationCount = 0;

		// An error ends the wait at once; the loop checks only every 100 ms, so both limits can
		// overshoot by up to that much.
		while (!this.bws.Errored)
		{
			await Task.Delay(100); // Check every 100ms
			iterationCount++;

			var timeSinceLastActivity = DateTime.Now - this.idleLastNetworkActivity;
			var pendingCount = this.idleActiveRequests;

			// Idle condition: no pending requests AND grace period has elapsed
			if (pendingCount == 0 && timeSinceLastActivity.TotalMilliseconds >= IDLE_GRACE_PERIOD_MS)
			{
				break; // Network is idle
			}

			// Timeout check
			if (idleWatch.Elapsed.TotalSeconds >= maxWaitSeconds)
			{
				break; // Timeout exceeded, proceed with current content
			}
		}
	}

	/// <summary>
	/// Check to see if an overall time limit has passed.  (This is different than inactivity.)
	/// </summary>
	/// <returns></returns>
	protected async Task<bool> WebviewTimeoutMonitor()
	{
		if (this.bws == null)
		{
			return false;
		}

		RenderGetOptions rgo = this.bws.GetRenderGetOptions();
		if (rgo == null)
		{
			return false;
		}

		if (this.bws.Completed)
		{
			return false;
		}

		// This returns only a flag and does not set Errored or Completed.
		if (this.bws.GetRequestSeconds() > rgo.timeoutRequest)
		{
			return true;
		}

		// Delay before trying again
		await Task.Delay(32);

		// Polls every 32 ms until completion or the time limit. Each await returns before the next
		// call begins, so the call stack does not grow.
		return await this.WebviewTimeoutMonitor();
	}

	/// <summary>
	/// Handle any request that happens within the WebView2 instance, and add headers.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="args"></param>
	protected void HandleWebResourceRequested(Object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs args)
	{
		RenderGetOptions rgo = this.bws.GetRenderGetOptions();
		Uri uri = new Uri(args.Request.Uri);
		// The token is added only for requests to the same host and port as the requested URI.
		// Subresources from other hosts do not get it.
		if (uri.Authority == rgo.uri.Authority)
		{
			// Only if we're talking to the qualifying base uri.
			if (!string.IsNullOrEmpty(rgo.xAuthToken))
			{
				// If we have one.
				args.Request.Headers.SetHeader("X-Auth-Token", rgo.xAuthToken);
			}
		}
	}

	protected void HandleBasicAuthenticationRequested(Object? sender, Microsoft.Web.WebView2.Core.CoreWebView2BasicAuthenticationRequestedEventArgs args)
	{
		RenderGetOptions rgo = this.bws.GetRenderGetOptions();
		if (rgo.authorization == null || rgo.authorization == String.Empty)
		{
			return;
		}
		if (sender == null)
		{
			return;
		}
		Microsoft.Web.WebView2.Core.CoreWebView2? cwv = sender as Microsoft.Web.WebView2.Core.CoreWebView2;
		if (cwv == null)
		{
			return;
		}

		// Authentications have to be for the qualifying URL, which we already know
		Uri u = new Uri(cwv.Source);
		if (u.Authority != rgo.uri.Authority)
		{
			return;
		}

		// Expected form is "scheme:base64(user:pass)". Any other count of pieces leaves the
		// challenge unanswered.
		string[] pieces = rgo.authorization.Split(':');
		if (pieces.Length != 2)
		{
			return;
		}

		string _basic = pieces[0];

		// Decode bytes from authorization string based encoding and decode as UTF-8 string.
		byte[] bytes = System.Convert.FromBase64String(pieces[1]);
		string basicCombo = System.Text.Encoding.UTF8.GetString(bytes);

		// Only the first ':' separates the user, so a password may itself contain ':'.
		string[] splitCombo = basicCombo.Split(":", 2);
		if (splitCombo.Length != 2)
		{
			return;
		}
		string basicUser = splitCombo[0];
		string basicPass = splitCombo[1];

		args.Response.UserName = basicUser;
		args.Response.Password = basicPass;
		return;
	}

	protected void HandleWebResourceResponseReceived(Object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponseReceivedEventArgs args)
	{
		RenderGetOptions rgo = this.bws.GetRenderGetOptions();

		if (this.bws.Errored)
		{
			var wv2 = this.webView2;
			if (wv2 == null)
			{
				return;
			}
			// Once an error is set, response handling stops for the rest of the load.
			wv2.CoreWebView2.WebResourceResponseReceived -= this.HandleWebResourceResponseReceived;
			return;
		}

		// First of all, this event seems to continue to fire, even after unsubscribing from the event.
		// Additionally, each subrequest handled by this event has its own response headers.
		// Only handle for the base http(s) request, and only proceed with the subscription if we're
		// handling that request (not requests/responses for jpg, etc).
		Uri u = new Uri(args.Request.Uri);
		// The first response that is not http or https also ends subscription, so only the main
		// document's responses are normally seen.
		if (!(u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
		{
			var wv2 = this.webView2;
			if (wv2 == null)
			{
				return;
			}
			wv2.CoreWebView2.WebResourceResponseReceived -= this.HandleWebResourceResponseReceived;
			return;
		}

		List<int> redirectionCodes = new List<int>();
		redirectionCodes.Add(301);
		redirectionCodes.Add(302);
		redirectionCodes.Add(303);
		redirectionCodes.Add(307);
		redirectionCodes.Add(308);
		// Only these redirects are passed through, so any other status, including other 3xx codes
		// such as 300 or 304, becomes the final code and header set.
		if (!redirectionCodes.Contains(args.Response.StatusCode))
		{
			var wv2 = this.webView2;
			if (wv2 == null)
			{
				return;
			}
			wv2.CoreWebView2.WebResourceResponseReceived -= this.HandleWebResourceResponseReceived;
			this.bws.Code = args.Response.StatusCode;
			this.bws.AddHeaders(args.Response.Headers);
		}
	}

	/// <summary>
	/// Handle when navigation completes, then remove event listeners.
	/// This indicates static resources are loaded, but does not indicate that javascript is quiescent.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="args"></param>
	protected async void HandleNavigationCompleted(Object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
	{
		string html = String.Empty;
		string resources = "[]";
		string navigations = "[]";

		if (!this.bws.Errored)
		{
			// Start almost empty, then just sleep until the document readyState is complete
			string documentState = String.Empty;
			// readyState arrives as a JSON string literal, so the quotes are trimmed before
			// comparing. The loop ends when the window closes, which disposes this sequencer.
			while (documentState != "complete" && !this.disposed)
			{
				await Task.Delay(32);
				await Task.Delay(32);
				documentState = await this.webView2!.ExecuteScriptAsync("document.readyState;");
				documentState = documentState.Trim('"');
			}

			// Only after the document is ready should we begin waiting for network idle,
			// which is based on detecting zero requests and zero responses.
			// Once the window has closed, the disposed state has no options and the wait is skipped.
			RenderGetOptions? rgo = this.bws.GetRenderGetOptions();
			if (rgo?.timeoutPostJsRenderedReady > 0)
			{
				await WaitForNetworkIdle(rgo.timeoutPostJsRenderedReady);
			}

			// A closed window has disposed this sequencer and its view; there is nothing to read.
			if (this.disposed)
			{
				return;
			}

			// The timer is stopped before the markup is read, so the reported seconds exclude
			// extraction time.
			this.bws.RequestTimerStop();
			html = await this.webView2!.ExecuteScriptAsync("document.documentElement.outerHTML;");
			// There is an initial and terminal quote here, strip them.
			html = System.Text.RegularExpressions.Regex.Unescape(html);
			html = html.AsSpan()[1..^1].ToString();
			// This is a bit harsher than javascript \u0022, but .NET escaping into \" is more correct.

			resources = await this.webView2!.ExecuteScriptAsync("performance.getEntriesByType('resource').map((x) => x.toJSON())");
			navigations = await this.webView2!.ExecuteScriptAsync("performance.getEntriesByType('navigation').map((x) => x.toJSON())");

			// location.toString() also comes back quoted, so the quotes are trimmed before parsing.
			string documentSource = (await this.webView2!.ExecuteScriptAsync("location.toString()")).Trim('"');
			if (Uri.TryCreate(documentSource, UriKind.Absolute, out Uri? uri))
			{
				this.bws.TerminalUri = uri;
			}
		}

		this.webView2!.NavigationCompleted -= this.HandleNavigationCompleted;
		this.webView2!.CoreWebView2.BasicAuthenticationRequested -= this.HandleBasicAuthenticationRequested;
		this.webView2!.CoreWebView2.WebResourceRequested -= this.HandleWebResourceRequested;

		// Initialize this quickly, as it does not dispose very well from window close.
		RenderGetOptions browserRgo = this.bws.GetRenderGetOptions();
		ResultJson result = new ResultJson(browserRgo.uri,
										   this.bws.TerminalUri,
										   this.bws.Code,
										   this.bws.GetSimpleHeaders(),
										   this.bws.GetRequestSeconds(),
										   browserRgo.timeoutRequest,
										   html,
										   resources,
										   navigations);
		// Result is set before Completed; OuterWatcher returns as soon as Result is non-null.
		this.bws.Result = result;
		this.bws.Completed = true;
	}

	private void WindowClosed(object? sender, EventArgs e)
	{
		this.Dispose();
	}

	private bool idleTrackingEnabled;
	private readonly ConcurrentDictionary<string, string> idlePendingRequests = new();
	private int idleActiveRequests;
	private DateTime idleLastNetworkActivity = DateTime.MinValue;

	public void Dispose()
	{
		if (this.disposed)
		{
			return;
		}
		this.disposed = true;

		// Detach window handler
		if (this.bws != null)
		{
			try { this.bws.GetWindow().Closed -= this.WindowClosed; } catch { }
		}
		if (this.webView2?.CoreWebView2 != null)
		{
			// Detach DevTools Protocol network event handlers to prevent memory leaks
			if (this.idleTrackingEnabled)
			{
				try
				{
					foreach (var (_, receiver, eventHandler) in this.networkEventHandlers)
					{
						if (receiver != null)
						{
							receiver.DevToolsProtocolEventReceived -= eventHandler;
						}
					}
					// The returned task is not awaited, so Dispose does not wait for the domain to
					// be disabled.
					this.webView2.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.disable", "{}");
				}
				catch (Exception) { }
			}
			// Detach other handlers
			try
			{
				this.webView2.NavigationCompleted -= this.HandleNavigationCompleted;
				this.webView2.CoreWebView2.BasicAuthenticationRequested -= this.HandleBasicAuthenticationRequested;
				this.webView2.CoreWebView2.WebResourceRequested -= this.HandleWebResourceRequested;
				this.webView2.CoreWebView2.WebResourceResponseReceived -= this.HandleWebResourceResponseReceived;
			}
			catch { }
		}
		if (this.webView2 != null)
		{
			try
			{
				// Navigation goes to a blank page before disposal to stop any page activity still
				// running.
				this.webView2.Source = new Uri("about:blank");
				this.webView2.Dispose();
			}
			catch { }
			this.webView2 = null;
		}
		if (this.bws != null)
		{
			this.bws.Dispose();
		}
		// A blocking full collection runs on every dispose to release browser objects promptly.
		GC.Collect(2, GCCollectionMode.Forced, false);
	}

}
