/*
 * Drives one WebView2 page load and captures its output into a shared BrowserWindowState.
 * BrowserEventSequencer subscribes to WebView2 events once the core exists, then navigates to the
 * configured URI. On NavigationCompleted it polls document.readyState and, when a post-render
 * timeout is set, waits for a network-quiet period counted from DevTools Network events. It then
 * scrapes the HTML, performance entries and final location into a ResultJson. The first
 * TrySetResult on Completion decides the outcome string ("content-captured", "navigation-error" or
 * "window-closed"); later calls are ignored. OuterWatcher polls separately for Result, giving up
 * after timeoutRequest plus 5 seconds.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RenderGet.Core;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace Welbetor.Wpf.Xplat
{
    /// <summary>
    /// Tracks WebView2 DevTools Protocol network requests, providing "document.readyState & heuristic network idle" handling.
    /// </summary>
    internal class BrowserEventSequencer : IDisposable
    {
        private const int IDLE_GRACE_PERIOD_MS = 500; // ms — network must be quiet for at least this long
        /// <summary>
        /// Set to null by Dispose, which makes a later InitializeWebview return before touching the
        /// control.
        /// </summary>
        private WebView2? webView2;
        private BrowserWindowState bws;
        private bool disposed;

        /// <summary>
        /// One entry per DevTools event. The receiver slot starts null and is filled only when
        /// InitializeWebview subscribes, so Dispose detaches just the entries that were attached.
        /// </summary>
        private readonly List<(
            string Event,
            CoreWebView2DevToolsProtocolEventReceiver? Receiver,
            EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> Handler
        )> networkEventHandlers;

        /// <summary>
        /// Keyed by requestId with the request URL as value. Add and remove gate every change to
        /// idleActiveRequests, so finish events for requests never counted (other frames) cannot
        /// push the counter below zero.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> idlePendingRequests = new();
        private int idleActiveRequests;
        /// <summary>
        /// Only the end of a tracked request moves this forward; starting a request does not, so
        /// in-flight work is covered by idleActiveRequests instead.
        /// </summary>
        private DateTime idleLastNetworkActivity = DateTime.MinValue;
        /// <summary>
        /// True only when timeoutPostJsRenderedReady &gt; 0; Dispose checks it before detaching the
        /// DevTools receivers.
        /// </summary>
        private bool idleTrackingEnabled;
        /// <summary>
        /// Fixed by the first requestWillBeSent that has both documentURL and a non-empty frameId,
        /// and never reset afterwards.
        /// </summary>
        private string? mainFrameId;
        /// <summary>
        /// Absolute http/https URIs in the order NavigationStarting reported them; later combined
        /// with TerminalUri to build the redirect chain.
        /// </summary>
        private readonly List<Uri> navigationStarts = new();


        /// <summary>
        /// Hooks the window's Closed event at once, so closing the window completes the run as
        /// "window-closed" even before InitializeWebview has run.
        /// </summary>
        public BrowserEventSequencer(WebView2 webView2, BrowserWindowState bws)
        {
            this.webView2 = webView2;
            this.bws = bws;
            this.bws.GetWindow().Closed += WindowClosed;
            this.networkEventHandlers = new()
            {
                ("Network.requestWillBeSent", null, OnRequestWillBeSent),
                ("Network.responseReceived", null, OnResponseReceived),
                ("Network.loadingFinished", null, OnLoadingFinished),
                ("Network.loadingFailed", null, OnLoadingFailed),
            };
        }

        [SupportedOSPlatform("windows")]
        public async Task InitializeWebview()
        {
            // The order matters: the core must exist before CoreWebView2 is touched, and every
            // subscription, Network.enable and the timer start come before Navigate so the first
            // document request is seen and timed.
            var rgo = bws.GetRenderGetOptions();
            if (webView2 == null) return;
            await webView2.EnsureCoreWebView2Async();
            // A null or empty user agent leaves the WebView2 default in place.
            if (rgo.userAgent != null && rgo.userAgent != string.Empty) webView2.CoreWebView2.Settings.UserAgent = rgo.userAgent;
            if (rgo.timeoutPostJsRenderedReady > 0)
            {
                idleTrackingEnabled = true;
                idleLastNetworkActivity = DateTime.Now;

                // Hook into DevTools protocol to attach network tracking
                for (int k = 0; k < networkEventHandlers.Count; k++)
                {
                    var entry = networkEventHandlers[k];
                    var receiver = webView2.CoreWebView2.GetDevToolsProtocolEventReceiver(entry.Event);
                    receiver.DevToolsProtocolEventReceived += entry.Handler;
                    // The list holds value tuples, so the updated tuple is written back to record
                    // the receiver for Dispose.
                    networkEventHandlers[k] = (entry.Event, receiver, entry.Handler);
                }
                // The DevTools Network domain raises its events only after Network.enable, so
                // without this call the idle counters never change.
                await webView2.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            }
            // WebResourceRequested is raised only for requests that match a filter.
            webView2.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            webView2.CoreWebView2.BasicAuthenticationRequested += HandleBasicAuthenticationRequested;
            webView2.CoreWebView2.WebResourceRequested += HandleWebResourceRequested;
            webView2.CoreWebView2.NavigationStarting += HandleNavigationStarting; // document load redirects
            webView2.NavigationCompleted += HandleNavigationCompleted;
            webView2.CoreWebView2.WebResourceResponseReceived += HandleWebResourceResponseReceived; // to capture initial response headers

            // Starts Stopwatch's job
            bws.RequestTimerStart();

            // Navigation starts only after all handlers are attached.
            webView2.CoreWebView2.Navigate(rgo.uri.AbsoluteUri);
        }

        // Helper to extract string from JsonElement using nested property if needed
        private static string? GetStringProperty(JsonElement element, string propertyName, string? nestedProperty = null)
        {
            // Returns null when the property is missing, when the nested property is missing, or
            // when the value is not a JSON string; numbers and objects are not converted. For
            // {"request":{"url":"a"}} with ("request","url") the result is "a".
            if (!element.TryGetProperty(propertyName, out var prop))
                return null;

            if (nestedProperty != null)
            {
                if (!prop.TryGetProperty(nestedProperty, out var nestedProp))
                    return null;
                return nestedProp.ValueKind == JsonValueKind.String ? nestedProp.GetString() : null;
            }
            else
            {
                return prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
            }
        }
        private void OnRequestWillBeSent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs ev)
        {
            using var doc = JsonDocument.Parse(ev.ParameterObjectAsJson);
            var root = doc.RootElement;
            var frameId = GetStringProperty(root, "frameId");
            var documentURL = GetStringProperty(root, "documentURL");
            // Every event without a requestId maps to the same "unknown" key, so such requests
            // share one slot in the pending set.
            var requestId = GetStringProperty(root, "requestId") ?? "unknown";
            var url = GetStringProperty(root, "request", "url") ?? "unknown";

            // The first qualifying event wins; later documents in other frames cannot replace the
            // main frame.
            if (mainFrameId == null && documentURL != null && !string.IsNullOrEmpty(frameId))
            {
                mainFrameId = frameId;
            }

            // Only count requests from the main frame (document + its subresources)
            if (!string.IsNullOrEmpty(frameId) && frameId != mainFrameId)
                return;

            // A redirect sends the same requestId again; it is counted once, as its finish is.
            if (idlePendingRequests.TryAdd(requestId, url))
                Interlocked.Increment(ref idleActiveRequests);
        }
        /// <summary>
        /// A response alone does not end a request for idle tracking; only loadingFinished or
        /// loadingFailed do.
        /// </summary>
        private void OnResponseReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) { }
        private void OnLoadingFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = doc.RootElement;
            var requestId = GetStringProperty(root, "requestId") ?? "unknown";

            // Only a tracked request decrements the count and refreshes the activity time, so
            // another frame's traffic cannot extend the quiet-period wait.
            if (idlePendingRequests.TryRemove(requestId, out _))
            {
                Interlocked.Decrement(ref idleActiveRequests);
                idleLastNetworkActivity = DateTime.Now;
            }
        }
        private void OnLoadingFailed(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = doc.RootElement;
            var requestId = GetStringProperty(root, "requestId") ?? "unknown";

            // Failures are handled like finishes so a failed request does not keep the in-flight
            // count above zero.
            if (idlePendingRequests.TryRemove(requestId, out _))
            {
                Interlocked.Decrement(ref idleActiveRequests);
                idleLastNetworkActivity = DateTime.Now;
            }
        }

        /// <summary>
        /// Waits until network reaches a "quiet period" state
        /// </summary>
        private async Task WaitForNetworkIdle(double maxWaitSeconds)
        {
            // Resetting the timestamp makes the grace period count from the start of waiting, so
            // even an already quiet page waits about 500 ms: the checks after 100, 200, 300 and
            // 400 ms fail, and the fifth poll breaks.
            idleLastNetworkActivity = DateTime.Now;
            var idleWatch = Stopwatch.StartNew();
            const int POLL_MS = 100;
            int iterationCount = 0;

            // Also ends early when the run has errored or Completion was already set by a timeout
            // or window close.
            while (!bws.Errored && !bws.Completion.Task.IsCompleted)
            {
                await Task.Delay(POLL_MS);
                iterationCount++;

                var elapsedMs = (DateTime.Now - idleLastNetworkActivity).TotalMilliseconds;

                // Both conditions must hold: nothing in flight and at least IDLE_GRACE_PERIOD_MS
                // since the last tracked request ended.
                if (idleActiveRequests == 0 && elapsedMs >= IDLE_GRACE_PERIOD_MS)
                    break;

                // Failsafe: give up after maxWaitSeconds
                if (idleWatch.Elapsed.TotalSeconds >= maxWaitSeconds)
                    break;
            }
        }

        protected void HandleWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var rgo = bws.GetRenderGetOptions();
            bool hasAuth = AuthScope.AuthorizationHeader(rgo.authorization) != null;
            bool hasToken = !string.IsNullOrEmpty(rgo.xAuthToken);
            // With neither credential configured every request passes through unchanged.
            if (!hasAuth && !hasToken) return;

            // Per-request decision: a header is set only when AuthScope returns it for the
            // request URL; otherwise a configured header is actively removed.
            var headers = Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var reqUri)
                ? AuthScope.HeadersFor(rgo.uri, reqUri, rgo.authorization, rgo.xAuthToken)
                : new Dictionary<string, string>();

            // Each header is set when AuthScope returns it for this request, and removed only when
            // that credential is configured and the request carries it. With only xAuthToken
            // configured and a URL AuthScope excludes, X-Auth-Token is stripped while
            // Authorization is left alone.
            foreach ((string name, bool isWired) in new[] { ("Authorization", hasAuth), ("X-Auth-Token", hasToken) })
            {
                if (headers.TryGetValue(name, out var val))
                    args.Request.Headers.SetHeader(name, val);
                else if (isWired && args.Request.Headers.Contains(name))
                    args.Request.Headers.RemoveHeader(name);
            }
        }

        protected void HandleNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Count per document load (not per request) to keep the log small.
            if (navigationStarts.Count > global::RenderGet.Core.Utils.MaxRedirects) return;
            // The guard above keeps adding while Count <= MaxRedirects, so the list holds at most
            // MaxRedirects + 1 URIs.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var u) &&
                (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                navigationStarts.Add(u);
        }

        protected void HandleBasicAuthenticationRequested(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs args)
        {
            // Cancel is set first so every early return below declines the challenge.
            args.Cancel = true;   // never answer with a WebView prompt
            var rgo = bws.GetRenderGetOptions();
            // The credential is answered only for a challenge URI AuthScope allows relative to the
            // start URI, and only for a Basic challenge.
            if (string.IsNullOrEmpty(rgo.authorization)) return;
            if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var challengeUri) ||
                !AuthScope.Allows(rgo.uri, challengeUri)) return;
            if (args.Challenge == null ||
                !args.Challenge.TrimStart().StartsWith("Basic", StringComparison.OrdinalIgnoreCase)) return;

            // The authorization option is read as "Basic:" followed by Base64 of "user:pass"; the
            // text before the first colon must equal "Basic" case-insensitively, and k <= 0
            // rejects a missing colon or an empty prefix.
            int k = rgo.authorization.IndexOf(':');
            if (k <= 0 || !rgo.authorization.AsSpan(0, k).Equals("Basic".AsSpan(), StringComparison.OrdinalIgnoreCase)) return;
            string cred;
            // Text that is not valid Base64 leaves the challenge cancelled.
            try { cred = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(rgo.authorization.Substring(k + 1))); }
            catch (FormatException) { return; }
            // The split is at the first colon, so "u:p:q" gives user "u" and password "p:q";
            // decoded text with no colon is declined.
            int colon = cred.IndexOf(':');
            if (colon < 0) return;
            // Only now, with both parts ready, is the cancel reversed so WebView2 sends them.
            args.Cancel = false;
            args.Response.UserName = cred.Substring(0, colon);
            args.Response.Password = cred.Substring(colon + 1);
        }

        /// <summary>
        /// Detaches itself on the first error, the first non-http(s) response, or the first
        /// non-redirect response. Code and headers therefore come from the first non-redirect
        /// http(s) response after navigation, and a non-http(s) response first ends capture with
        /// Code unset.
        /// </summary>
        protected void HandleWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
        {
            var rgo = bws.GetRenderGetOptions();
            if (bws.Errored)
                webView2?.CoreWebView2.WebResourceResponseReceived -= HandleWebResourceResponseReceived;
            else
            {
                var requestUri = new Uri(args.Request.Uri);
                if (!(requestUri.Scheme == Uri.UriSchemeHttp || requestUri.Scheme == Uri.UriSchemeHttps))
                    webView2?.CoreWebView2.WebResourceResponseReceived -= HandleWebResourceResponseReceived;
                else
                {
                    List<int> redirectCodes = new List<int>
                    {
                        (int)System.Net.HttpStatusCode.Moved,
                        (int)System.Net.HttpStatusCode.Redirect,
                        (int)System.Net.HttpStatusCode.RedirectMethod,
                        (int)System.Net.HttpStatusCode.TemporaryRedirect,
                        (int)System.Net.HttpStatusCode.PermanentRedirect,
                    };
                    if (redirectCodes.Contains(args.Response.StatusCode))
                    {
                        // Redirect (301, 302, 303, 307, 308): keep listening for the next response.
                    }
                    else
                    {
                        // If the first response code isn't a redirect, the event listening can be closed.
                        // This also stops any further fetches/XHR(s) from overwriting this Code and Headers
                        // after the Page load (this callback should only ever have 1 response code to give).
                        // Thus, anything else valid or invalid afterwards, doesn't matter.
                        webView2?.CoreWebView2.WebResourceResponseReceived -= HandleWebResourceResponseReceived;

                        // Now Safely Extract Status/Headers
                        bws.Code = args.Response.StatusCode;
                        // AddHeaders replaces any headers stored earlier.
                        bws.AddHeaders(args.Response.Headers);
                    }
                }
            }
        }


        /// <summary>
        /// Being async void, this try/catch is where exceptions from the capture end: any failure
        /// completes the run as "navigation-error" (ignored if already completed) and leaves Result
        /// unset.
        /// </summary>
        protected async void HandleNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            try
            {
                await HandleNavigationCompletedCore();
            }
            catch (Exception)
            {
                bws?.Completion.TrySetResult("navigation-error");
            }
        }

        private async Task HandleNavigationCompletedCore()
        {
            // These defaults reach the result when the run had already errored, so an errored run
            // still gets a ResultJson with empty HTML and empty arrays unless Completion was set
            // first.
            var html = string.Empty;
            var resources = "[]";
            var navigations = "[]";

            if (!bws.Errored)
            {
                var jsReadyState = string.Empty;
                // This polls every 64 ms with no limit of its own. It stops only when the page
                // reports "complete" or when something else completes Completion, such as a
                // window close.
                while (jsReadyState != "complete" && !bws.Completion.Task.IsCompleted)
                {
                    // How long to spam ReadyState of the page, waiting for it to be "complete"?
                    await Task.Delay(Conf.PollBrowserCompleteMillis);
                    // ExecuteScriptAsync returns the value as JSON, so the string arrives quoted
                    // and the quotes are trimmed before comparing.
                    jsReadyState = (await webView2.ExecuteScriptAsync("document.readyState;")).Trim('"');
                }

                var rgo = bws.GetRenderGetOptions();
                // Same condition that enabled DevTools tracking in InitializeWebview, so the
                // counters are live here.
                if (rgo.timeoutPostJsRenderedReady > 0)
                {
                    // Monitor network activity; return early if idle detected or timeout reached
                    await WaitForNetworkIdle(rgo.timeoutPostJsRenderedReady);
                }

                // The run may already have finished (timeout or window closed).
                if (bws.Completion.Task.IsCompleted) return;

                // Stopped after the readiness and idle waits, so the reported seconds include them
                // but not the scraping below.
                bws.RequestTimerStop();

                // The HTML comes back as a JSON string literal; Regex.Unescape turns escapes such
                // as \n and \" back into characters, and the slice then drops the surrounding
                // quotes, which unescaping leaves in place.
                html = await webView2.ExecuteScriptAsync("document.documentElement.outerHTML;");
                html = Regex.Unescape(html);
                html = html.AsSpan(1, html.Length - 2).ToString(); // trim quotes
                // Both performance queries return JSON array text that is passed to the result
                // unchanged.
                resources = await webView2.ExecuteScriptAsync("performance.getEntriesByType('resource').map((x) => x.toJSON())");
                navigations = await webView2.ExecuteScriptAsync("performance.getEntriesByType('navigation').map((x) => x.toJSON())");

                // Final URL after any server-side redirect.
                var locJson = (await webView2.ExecuteScriptAsync("location.toString()")).Trim('"');
                // TerminalUri changes only when location parses as an absolute URI; otherwise it
                // keeps its earlier value.
                if (Uri.TryCreate(locJson, UriKind.Absolute, out var finalUri))
                    bws.TerminalUri = finalUri;
            }

            // Detaching here stops a later navigation from rerunning the capture; the response
            // handler is not listed because it detaches itself.
            webView2.NavigationCompleted -= HandleNavigationCompleted;
            webView2.CoreWebView2.BasicAuthenticationRequested -= HandleBasicAuthenticationRequested;
            webView2.CoreWebView2.WebResourceRequested -= HandleWebResourceRequested;
            webView2.CoreWebView2.NavigationStarting -= HandleNavigationStarting;

            // Checked again because Completion may have been set during the awaits above.
            if (bws.Completion.Task.IsCompleted) return;

            var rgoOut = bws.GetRenderGetOptions();
            var result = new ResultJson(
                rgoOut.uri, bws.TerminalUri, bws.Code, bws.GetSimpleHeaders(),
                bws.GetRequestSeconds(), rgoOut.timeoutRequest, html, resources, navigations);
            // The redirect list is derived from the recorded navigation starts and the final URI.
            result.__meta__.requestRedirects = global::RenderGet.Core.Utils.GetRedirects(navigationStarts, bws.TerminalUri);
            bws.Result = result;
            bws.Completed = true;
            // Result and Completed are set before the task completes, so a continuation that
            // awaits Completion sees them filled in.
            bws.Completion.TrySetResult("content-captured");
        }
        private void WindowClosed(object? sender, EventArgs e)
        {
            // TrySetResult does nothing when the run already finished, so a close after capture
            // keeps "content-captured".
            bws?.Completion.TrySetResult("window-closed");
            Dispose();
        }
        public void Dispose()
        {
            // The flag makes repeated calls, such as WindowClosed followed by an explicit Dispose,
            // do nothing.
            if (disposed) return;
            disposed = true;
            if (bws != null) { try { bws.GetWindow().Closed -= WindowClosed; } catch { } }

            try
            {
                if (webView2?.CoreWebView2 != null)
                {
                    if (idleTrackingEnabled)
                    {
                        // ONLY WHEN rgo.timeoutPostJsRenderedReady > 0
                        try
                        {
                            // Only receivers filled in by InitializeWebview are detached.
                            foreach (var (_, receiver, handler) in networkEventHandlers)
                            {
                                if (receiver != null)
                                    receiver.DevToolsProtocolEventReceived -= handler;
                            }
                        }
                        catch (Exception) { }
                    }

                    // Unsubscribe all event handlers to prevent memory leaks
                    try
                    {
                        // Removing a handler that is not attached has no effect, so this works
                        // whether capture finished or not.
                        webView2.NavigationCompleted -= HandleNavigationCompleted;
                        webView2.CoreWebView2.BasicAuthenticationRequested -= HandleBasicAuthenticationRequested;
                        webView2.CoreWebView2.WebResourceRequested -= HandleWebResourceRequested;
                        webView2.CoreWebView2.WebResourceResponseReceived -= HandleWebResourceResponseReceived;
                        webView2.CoreWebView2.NavigationStarting -= HandleNavigationStarting;
                    }
                    catch { }
                }
            }
            catch { }

            // Nulling the control makes a later InitializeWebview return at once.
            webView2 = null;
        }
    }

    internal class BrowserWindowState : IDisposable
    {
        // Holds the window, the WebView2 control and the render options 'rgo' for one browser run, and its output result.
        private Window? window;
        private RenderGetOptions? rgo;
        private WebView2? webView2;
        private List<KeyValuePair<string, string>>? simpleHeaders;
        private Stopwatch? responseTimer;
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Completion does not run inside the
        /// event handler that calls TrySetResult.
        /// </summary>
        public TaskCompletionSource<string> Completion { get; }

        public BrowserWindowState(Window window, WebView2 webview2, RenderGetOptions rgo)
        {
            webView2 = webview2;
            this.window = window;
            this.rgo = rgo;
            this.simpleHeaders = new List<KeyValuePair<string, string>>();
            this.responseTimer = new Stopwatch();
            this.Completed = false;
            this.Errored = false;
            this.Closed = false;
            this.Result = null;
            this.Completion = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public bool Completed { get; set; }
        public bool Errored { get; set; }
        public bool Closed { get; set; }
        public Window? BrowserWindow { get; private set; }
        public ResultJson? Result { get; set; }

        // HTTP response metadata captured at the first non-redirect response (HandleWebResourceResponseReceived).
        public int Code { get; set; }
        public Uri? TerminalUri { get; set; }

        public void RequestTimerStart() { this.responseTimer.Start(); }
        public void RequestTimerStop() { this.responseTimer.Stop(); }
        /// <summary>
        /// Returns 0 after Dispose, when the timer is null.
        /// </summary>
        public double GetRequestSeconds() { return this.responseTimer?.Elapsed.TotalSeconds ?? 0; }
        public List<KeyValuePair<string, string>>? GetSimpleHeaders() { return this.simpleHeaders; }
        public RenderGetOptions? GetRenderGetOptions() { return this.rgo; }
        public WebView2? GetWebView2() { return this.webView2; }
        public Window? GetWindow() { return this.window; }
        /// <summary>
        /// A null collection leaves the stored headers as they were; otherwise the list is
        /// replaced, and repeated header names stay as separate pairs.
        /// </summary>
        public void AddHeaders(CoreWebView2HttpResponseHeaders? webView2Headers)
        {
            if (webView2Headers is not null)
            {
                simpleHeaders?.Clear();
                foreach (var header in webView2Headers)
                    simpleHeaders?.Add(new KeyValuePair<string, string>(header.Key, header.Value));
            }
        }

        /// <summary>
        /// Returns false at once for a null state, true as soon as Result is set, and false once
        /// timeoutRequest + 5 seconds pass; with timeoutRequest = 30 it gives up after 35 s,
        /// checking every PollOuterWatchMillis. It reads Result, not Completion, so a run ending as
        /// "navigation-error" waits out the full time.
        /// </summary>
        public static async Task<bool> OuterWatcher(BrowserWindowState? bws)
        {
            if (bws == null)
            {
                return false;
            }

            // Local watcher for the result to terminate the completedFlag.  This is a wrapper, and has
            // more leeway than the request timer itself (5 seconds instead of whatever).
            Stopwatch wrapTimer = Stopwatch.StartNew();
            double wrapTimeout = 5 + bws.GetRenderGetOptions()!.timeoutRequest;
            while (true)
            {
                if (bws?.Result != null)
                {
                    return true;
                }

                if (wrapTimer.Elapsed.TotalSeconds >= wrapTimeout)
                {
                    return false;
                }

                await Task.Delay(Conf.PollOuterWatchMillis);
            }
        }

        /// <summary>
        /// Only drops references and stops the timer; the window itself is not closed here.
        /// </summary>
        public void Dispose()
        {
            this.window = null;
            this.webView2 = null;
            this.rgo = null;
            this.simpleHeaders?.Clear();
            this.simpleHeaders = null;
            if (this.responseTimer != null) { this.responseTimer.Stop(); }
            this.responseTimer = null;
            GC.SuppressFinalize(this);
        }

    }
}
