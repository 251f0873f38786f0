/*
 * Renders pages in a headless or headed Chromium driven by Playwright and turns each visit into a
 * ResultJson. The result carries status, headers, final URL, HTML, redirect chain and browser
 * performance entries. EnsurePlaywrightInitialized must run first: it seeds a per-user copy of the
 * Playwright driver, points browser installs at a per-user folder and creates one process-wide
 * Playwright instance. Each render then borrows a shared browser through EnsureBrowserAsync and
 * opens its own context and page, which are closed when the render ends. Two static semaphores
 * guard setup and the shared browser, and Shutdown tears both down so the next render repeats
 * setup.
 */
using RenderGet.Core;
using Microsoft.Playwright;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welbetor.Linux.Xplat;

public class RG : Welbetor.Utils.IRenderGet
{
    /// <summary>
    /// Serialises first-time setup so concurrent callers create a single Playwright instance; it
    /// works together with the double check of playwrightInitialized.
    /// </summary>
    private static readonly SemaphoreSlim initSemaphore = new(1, 1);
    /// <summary>
    /// Guards sharedBrowser and sharedBrowserHeadless; every reuse, launch or close of the shared
    /// browser in this class happens while holding it.
    /// </summary>
    private static readonly SemaphoreSlim browserSemaphore = new(1, 1);
    private static IPlaywright? playwright;
    private static bool playwrightInitialized;
    /// <summary>
    /// Null until the first render launches Chromium, and again after any close.
    /// </summary>
    private static IBrowser? sharedBrowser;
    /// <summary>
    /// Headedness the shared browser was launched with, compared with each request's option to
    /// decide whether the browser can be reused.
    /// </summary>
    private static bool sharedBrowserHeadless;

    // Whether the Chromium sandbox is usable. Once a sandboxed launch fails
    // and an unsandboxed one works we stop trying, so the probe runs at most
    // once per session.
    private static bool chromiumSandboxUsable = true;

    /// <summary>
    /// Rendering is offered only when the APPIMAGE variable is unset or empty and the app is not
    /// running under Flatpak; IsAvailable just reports this.
    /// </summary>
    internal static bool CanRender => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")) && !Welbetor.Utils.Settings.IsFlatpak;

    public bool IsAvailable()
    {
        return CanRender;
    }

    /// <summary>
    /// Read-only source of the driver: next to the executable under ../share when APPIMAGE is set,
    /// otherwise under /usr/share.
    /// </summary>
    public static readonly string PlaywrightSharePath = Environment.GetEnvironmentVariable("APPIMAGE") is not null
        ? Path.Combine(AppContext.BaseDirectory, "..", "share", "WelbeTor")
        : "/usr/share/WelbeTor";

    public static readonly string PlaywrightShareApplicationPath = Path.Combine(PlaywrightSharePath, ".playwright");

    /// <summary>
    /// Writable per-user root under ~/.local/share that holds the driver copy (app) and the
    /// downloaded browsers (browsers).
    /// </summary>
    public static readonly string PlaywrightUserPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "WelbeTor", "playwright");

    public static readonly string PlaywrightUserBrowsersPath = Path.Combine(PlaywrightUserPath, "browsers");
    public static readonly string PlaywrightUserApplicationPath = Path.Combine(PlaywrightUserPath, "app");

    public static bool BrowsersInstalled()
    {
        // Looks only in the per-user browsers folder, the same one PLAYWRIGHT_BROWSERS_PATH is
        // pointed at during initialization.
        return Welbetor.Utils.PlaywrightBrowsers.Installed(PlaywrightUserBrowsersPath);
    }

    public static async Task EnsurePlaywrightInitialized()
    {
        // Lock-free fast path; the flag is checked again after acquiring the lock because another
        // caller may have finished setup while this one waited.
        if (playwrightInitialized)
        {
            return;
        }

        await initSemaphore.WaitAsync();
        try
        {
            if (playwrightInitialized)
            {
                return;
            }

            // Both per-user folders are created up front so the emptiness check and the browser
            // install below have a target.
            foreach (string directory in new[]
                     {
                         PlaywrightUserApplicationPath,
                         PlaywrightUserBrowsersPath
                     })
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            // Check source directory exists and user directory is empty
            if (Directory.Exists(PlaywrightShareApplicationPath) &&
                Directory.GetDirectories(PlaywrightUserApplicationPath).Length == 0)
            {
                // Copy Playwright driver to user directory
                CopyDirectoryRecursively(PlaywrightShareApplicationPath, PlaywrightUserApplicationPath);
                // Execute bits are added so the driver's node binary and scripts can be launched
                // from the user copy. The copy runs only while the user app folder has no
                // subfolders, so once seeded it is never refreshed here.
                FixPlaywrightPermissions(PlaywrightUserApplicationPath);
            }

            // Playwright reads this environment variable at initialization
            // and installs browsers to this location instead of
            // ~/.cache/ms-playwright usually.
            Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", PlaywrightUserBrowsersPath);

            playwright = await Playwright.CreateAsync();
            // The flag is set only after creation succeeds, so a failure leaves setup to be
            // retried by the next caller.
            playwrightInitialized = true;
        }
        finally
        {
            // Released in finally so an exception from copying or creation does not leave later
            // callers blocked on the semaphore.
            initSemaphore.Release();
        }
    }

    public static async Task InstallBrowsers()
    {
        // Initialization must come first so PLAYWRIGHT_BROWSERS_PATH already points at the
        // per-user folder when the installer runs.
        await EnsurePlaywrightInitialized();

        if (BrowsersInstalled())
        {
            return;
        }

        // Runs the Playwright command line in-process, like "playwright install chromium", and a
        // non-zero exit code is turned into an exception.
        int exitCode = Microsoft.Playwright.Program.Main(new string[] { "install", "chromium" });

        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Browser installation failed with exit code {exitCode}");
        }
    }

    public static void RemovePlaywrightBrowserFiles()
    {
        try
        {
            if (!Directory.Exists(PlaywrightUserBrowsersPath))
            {
                return; // Nothing to remove
            }

            // Only the contents are deleted; the browsers folder itself stays for later installs.
            foreach (string dir in Directory.GetDirectories(PlaywrightUserBrowsersPath))
            {
                Directory.Delete(dir, true);
            }

            foreach (string file in Directory.GetFiles(PlaywrightUserBrowsersPath))
            {
                File.Delete(file);
            }

            // Closes the shared browser, disposes the Playwright instance and clears the flag, so
            // the next render re-runs setup with a fresh instance.
            Shutdown();
        }
        catch (Exception ex)
        {
            // Any failure is rewrapped with the original as inner exception; if a deletion throws,
            // Shutdown is not reached.
            throw new InvalidOperationException("Failed to uninstall Playwright browsers: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Mirrors the tree in two passes: first every subdirectory, so each file's destination folder
    /// exists, then every file, overwriting existing ones. For example, with source /s, the file
    /// /s/a/b.js is copied to target/a/b.js.
    /// </summary>
    private static void CopyDirectoryRecursively(string sourceDir, string targetDir)
    {
        if (string.IsNullOrWhiteSpace(sourceDir) || string.IsNullOrWhiteSpace(targetDir))
        {
            throw new ArgumentException("Source and target directories cannot be null or empty");
        }
        
        // Both paths are made absolute so GetRelativePath compares paths of the same form.
        sourceDir = Path.GetFullPath(sourceDir);
        targetDir = Path.GetFullPath(targetDir);

        string[] allDirs = Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories);

        // Get relative path of "sourceDir" for "allDirs"
        // Combine with path of "targetDir"
        // Create directory
        foreach (string dir in allDirs)
        {
            string dirToCreate = Path.Combine(targetDir, Path.GetRelativePath(sourceDir, dir));
            Directory.CreateDirectory(dirToCreate);
        }

        string[] allFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);

        // Get relative path of file in the source directory
        // Combine destination file path
        // Overwrite if necessary
        foreach (string file in allFiles)
        {
            string relativePath = Path.GetRelativePath(sourceDir, file);
            string dest = Path.Combine(targetDir, relativePath);
            File.Copy(file, dest, true);
        }
    }

    /// <summary>
    /// Adds user, group and other execute bits to files matching the patterns anywhere below the
    /// folder. The bits are OR-ed into the current mode so read and write bits are kept, e.g. 0644
    /// becomes 0755. A file matching several patterns is simply updated more than once.
    /// </summary>
    private static void FixPlaywrightPermissions(string playwrightDir)
    {
        if (string.IsNullOrWhiteSpace(playwrightDir))
        {
            throw new ArgumentException("Directory cannot be null or empty");
        }

        playwrightDir = Path.GetFullPath(playwrightDir);
        
        // Unix file modes are only read and set on Linux and macOS; on other systems the method
        // returns without changes.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            return;
        }

        string[] patterns = { "node", "*.sh", "chrome*", "*.ps1" };

        foreach (string pattern in patterns)
        {
            foreach (string file in Directory.GetFiles(playwrightDir, pattern, SearchOption.AllDirectories))
            {
                UnixFileMode mode = File.GetUnixFileMode(file);
                File.SetUnixFileMode(file, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }
        }
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
    public RenderGet.Core.ResultJson RenderGetWrapper(RenderGet.Core.RenderGetOptions rgo)
    {
        // The outer deadline is the page timeout plus 10 seconds, e.g. 30 s becomes 40 s, leaving
        // room for setup, content reads and cleanup beyond navigation.
        double outerTimeoutSec = rgo.timeoutRequest + 10;
        try
        {
            // Blocks the caller on the async render; any exception escaping it, including from
            // initialization, is logged and reported as the same 524 result a timeout produces.
            return RenderGetWrapperAsync(rgo, TimeSpan.FromSeconds(outerTimeoutSec)).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine("RenderGet error: " + ex.Message);
            return TimeoutFailure(rgo);
        }
    }

    private async Task<RenderGet.Core.ResultJson> RenderGetWrapperAsync(
        RenderGet.Core.RenderGetOptions rgo, TimeSpan outerTimeout)
    {
        // When this source fires, the registration in RenderGetAsync closes the page and the
        // render surfaces OperationCanceledException, which becomes the timeout result here.
        using var cts = new CancellationTokenSource(outerTimeout);
        try
        {
            return await RenderGetAsync(rgo, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return TimeoutFailure(rgo);
        }
    }

    /// <summary>
    /// Failure result: the final URL equals the requested one, status 524, no headers, zero elapsed
    /// seconds, empty HTML and empty JSON arrays for both performance lists.
    /// </summary>
    private static RenderGet.Core.ResultJson TimeoutFailure(RenderGet.Core.RenderGetOptions rgo) =>
        new(rgo.uri, rgo.uri, 524, new List<KeyValuePair<string, string>>(), 0,
            rgo.timeoutRequest, string.Empty, "[]", "[]");

    [System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
    private static async Task<IBrowser> EnsureBrowserAsync(bool headless)
    {
        await browserSemaphore.WaitAsync();
        try
        {
            // Reuse the current browser while its headedness still matches.
            if (sharedBrowser is { IsConnected: true } && sharedBrowserHeadless == headless)
            {
                return sharedBrowser;
            }

            // A disconnected browser or one with the other headedness is closed before a
            // replacement is launched, all under the same lock, so no other caller launches or
            // closes concurrently.
            await CloseSharedBrowserCoreAsync();
            sharedBrowser = await LaunchChromiumAsync(headless);
            sharedBrowserHeadless = headless;
            return sharedBrowser;
        }
        finally
        {
            browserSemaphore.Release();
        }
    }

    // Attempt Chromium launch with the sandbox enabled while it is known to be
    // usable. Once it has proven unusable, only ONE launch attempt will be
    // made for all subsequent requests during the session.
    [System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
    private static async Task<IBrowser> LaunchChromiumAsync(bool headless)
    {
        if (!chromiumSandboxUsable)
        {
            return await Launch();
        }

        try
        {
            // Try with the sandbox in use.
            return await Launch(true);
        }
        catch (PlaywrightException sandboxEx)
        {
            // Any PlaywrightException from the sandboxed launch triggers one unsandboxed retry.
            // The flag is cleared only after that retry succeeds; if the retry also throws, the
            // exception propagates and the sandbox is tried again on the next launch.
            IBrowser browser = await Launch();
            chromiumSandboxUsable = false;
            Console.WriteLine("[RG] WARNING chromium sandbox unavailable, rendering unsandboxed: "
                              + sandboxEx.Message);
            return browser;
        }

        // Launch() leaves ChromiumSandbox unset so Playwright's default applies, while
        // Launch(true) requests the sandbox explicitly.
        Task<IBrowser> Launch(bool? sandbox = null)
        {
            return playwright!.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = headless,
                ChromiumSandbox = sandbox
            });
        }
    }

    // Dispose the shared browser process when a crawl ends.
    public void RenderSessionEnd() => CloseSharedBrowserAsync();

    /// <summary>
    /// Closes the shared Chromium browser process if one exists.
    /// Safe to call multiple times; thread-safe with other shared browser operations.
    /// </summary>
    private static async Task CloseSharedBrowserAsync()
    {
        await browserSemaphore.WaitAsync();
        try
        {
            await CloseSharedBrowserCoreAsync();
        }
        finally
        {
            browserSemaphore.Release();
        }
    }

    /// <summary>
    /// Closes the shared Chromium browser if present. Call only while holding
    /// browserSemaphore.
    /// </summary>
    private static async Task CloseSharedBrowserCoreAsync()
    {
        if (sharedBrowser is null)
        {
            return;
        }

        try
        {
            await sharedBrowser.CloseAsync();
        }
        catch
        {
            // Ignore close errors — the browser process will be orphaned at
            // worst, but we won't block shutdown.
        }

        // Cleared even when CloseAsync threw, so the next EnsureBrowserAsync launches a fresh
        // browser instead of reusing a broken one.
        sharedBrowser = null;
    }

    /// <summary>
    /// The async entry point. Most of the work happens here now.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
    public Task<RenderGet.Core.ResultJson> RenderGetAsync(RenderGet.Core.RenderGetOptions rgo)
        => RenderGetAsync(rgo, CancellationToken.None);

    /// <summary>
    /// Each render gets its own browser context and page on the shared browser, so cookies and
    /// storage do not carry over between renders. Navigation and the optional network-idle wait are
    /// bounded by the request timeout, while ct (the outer deadline) closes the page to abort a
    /// stuck render.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("OSX")]
    [System.Runtime.Versioning.UnsupportedOSPlatform("Windows")]
    private async Task<RenderGet.Core.ResultJson> RenderGetAsync(
        RenderGet.Core.RenderGetOptions rgo, CancellationToken ct)
    {
        await EnsurePlaywrightInitialized();

        IBrowserContext? context = null;
        IPage? page = null;

        try
        {
            // rgo.minimized selects headless mode; a value different from the previous render
            // relaunches the shared browser.
            IBrowser browser = await EnsureBrowserAsync(rgo.minimized);
            // An empty user agent, or one longer than 512 characters, falls back to the crawler
            // client's default.
            context = await browser.NewContextAsync(new BrowserNewContextOptions
            {
                UserAgent = string.IsNullOrEmpty(rgo.userAgent) || rgo.userAgent.Length > 512 ? Welbetor.Crawler.Client.UserAgent : rgo.userAgent
            });

            page = await context.NewPageAsync();

            // On cancellation the page is closed without awaiting. This makes pending Playwright
            // calls on it fail, and those failures are mapped back to cancellation further down.
            await using CancellationTokenRegistration ctr = ct.Register(() =>
            {
                try
                {
                    page?.CloseAsync();
                }
                catch
                {
                }
            });

            var headers = GetCredentials(rgo);
            if (headers.Count > 0)
            {
                // Credentials ride only requests that AuthScope allows for the
                // first-party URL; everything else gets its original request
                // unchanged.
                float fetchTimeout = (float)(rgo.timeoutRequest * 1000);
                // Routing is installed only when credentials exist; the timeout is converted from
                // seconds to the milliseconds Playwright expects, e.g. 30 becomes 30000.
                await page.RouteAsync("**/*", route => RouteCredentialedAsync(
                    route, rgo.uri, headers, fetchTimeout));
            }

            List<Uri> navigationStarts = new();
            // Records main-frame http or https navigation requests in order; these start URLs and
            // the final URL feed the redirect list. Because the check is <=, the list stops
            // growing once it holds MaxRedirects + 1 entries.
            page.Request += (_, request) =>
            {
                if (request.IsNavigationRequest && request.Frame == page.MainFrame
                    && navigationStarts.Count <= RenderGet.Core.Utils.MaxRedirects && Uri.TryCreate(request.Url, UriKind.Absolute, out Uri? navUri))
                {
                    if (navUri.Scheme == Uri.UriSchemeHttp || navUri.Scheme == Uri.UriSchemeHttps)
                    {
                        navigationStarts.Add(navUri);
                    }
                }
            };

            // Timing starts before navigation and is also used by WaitForPostReadyAsync to work
            // out how much of the request budget is left.
            Stopwatch sw = Stopwatch.StartNew();
            PageGotoOptions opts = new()
            {
                Timeout = (float)(rgo.timeoutRequest * 1000),
                WaitUntil = WaitUntilState.Load
            };

            IResponse? response;
            try
            {
                response = await page.GotoAsync(rgo.uri.AbsoluteUri, opts);
                // GotoAsync returns after the load event; the post-ready step then optionally
                // waits for network idle.
                await WaitForPostReadyAsync(page, rgo, sw);
            }
            catch (TimeoutException)
            {
                // A navigation timeout is not treated as an error: response stays null so the
                // status becomes 524, but the page's current content is still captured.
                response = null;
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Other exceptions while cancellation is requested come from the page being closed
                // by the registration, so they are reported as cancellation.
                throw new OperationCanceledException(ct);
            }

            // A cancellation that arrived after navigation finished still stops the render before
            // the content reads.
            ct.ThrowIfCancellationRequested();

            sw.Stop();

            int httpStatuscode = response?.Status ?? 524;
            var headersFinal = response?.Headers.ToList() ?? new List<KeyValuePair<string, string>>();
            // finalUri stays null when the page URL is not absolute, and the requested URI is used
            // in its place.
            Uri.TryCreate(page.Url, UriKind.Absolute, out Uri? finalUri);
            string html = await page.ContentAsync();

            string resourcePerfData = await GetPerformanceData(page, "resource");
            string navigationPerfData = await GetPerformanceData(page, "navigation");

            return new RenderGet.Core.ResultJson(rgo.uri, finalUri ?? rgo.uri, httpStatuscode,
                headersFinal, sw.Elapsed.TotalSeconds, rgo.timeoutRequest, html, resourcePerfData,
                navigationPerfData)
            {
                __meta__ = { requestRedirects = RenderGet.Core.Utils.GetRedirects(navigationStarts, finalUri) }
            };
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Any other failure yields the timeout-shaped result; when ct is cancelled the
            // exception propagates instead, and the wrapper converts it.
            return TimeoutFailure(rgo);
        }
        finally
        {
            // Close errors are swallowed because the page may already have been closed by the
            // cancellation callback, or the browser may be gone.
            try
            {
                if (page is not null)
                {
                    await page.CloseAsync();
                }

                if (context is not null)
                {
                    await context.CloseAsync();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds the headers to inject: X-Auth-Token verbatim, and Authorization from a
    /// "scheme:credentials" string split on the first colon only, e.g. "Bearer:abc:def" gives
    /// "Bearer abc:def". Schemes other than Basic or Bearer (compared case-insensitively) and
    /// strings without a colon add nothing.
    /// </summary>
    private static Dictionary<string, string> GetCredentials(RenderGet.Core.RenderGetOptions rgo)
    {
        var headers = new Dictionary<string, string>();

        if (!string.IsNullOrEmpty(rgo.xAuthToken))
        {
            headers["X-Auth-Token"] = rgo.xAuthToken;
        }

        if (!string.IsNullOrEmpty(rgo.authorization))
        {
            string[] parts = rgo.authorization.Split(':', 2);
            if (parts.Length == 2)
            {
                string scheme = parts[0];
                string credentials = parts[1];
                if (scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase)
                    || scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
                {
                    headers["Authorization"] = $"{scheme} {credentials}";
                }
            }
        }

        return headers;
    }

    /// <summary>
    /// Waits for network idle up to the smallest of the post-render option, the request time left
    /// and 60 seconds. For example, option 20, timeout 30 and 12 s elapsed give min(20, 18, 60) =
    /// 18 s. A zero or negative option, or an exhausted budget, skips the wait.
    /// </summary>
    private static async Task WaitForPostReadyAsync(IPage page, RenderGet.Core.RenderGetOptions rgo,
        Stopwatch stopwatch)
    {
        if (rgo.timeoutPostJsRenderedReady <= 0)
        {
            return;
        }

        double remaining = rgo.timeoutRequest - stopwatch.Elapsed.TotalSeconds;
        if (remaining <= 0)
        {
            return;
        }

        double waitSec = Math.Min(rgo.timeoutPostJsRenderedReady, Math.Min(remaining, 60));
        try
        {
            await page.WaitForLoadStateAsync(LoadState.NetworkIdle,
                new PageWaitForLoadStateOptions { Timeout = (float)(waitSec * 1000) });
        }
        catch (TimeoutException)
        {
            // load state timeout is acceptable after DOM load
        }
    }

    /// <summary>
    /// For requests AuthScope allows relative to the first-party URL, the request is re-issued here
    /// with the original headers plus the credentials, and the fetched response is handed to the
    /// page. Header names are compared case-insensitively, so credentials replace any existing
    /// value. Other requests continue untouched, and Playwright or timeout errors abort the request
    /// so the page sees a network failure.
    /// </summary>
    private static async Task RouteCredentialedAsync(
        IRoute route, Uri firstParty, Dictionary<string, string> credentials, float fetchTimeout)
    {
        try
        {
            if (Uri.TryCreate(route.Request.Url, UriKind.Absolute, out Uri? reqUri)
                && RenderGet.Core.AuthScope.Allows(firstParty, reqUri))
            {
                var headers = new Dictionary<string, string>(route.Request.Headers,
                    StringComparer.OrdinalIgnoreCase);
                foreach ((string name, string value) in credentials)
                {
                    headers[name] = value;
                }

                // Ask for compressed responses; the content-encoding and
                // content-length headers are stripped from the fulfilled
                // response below so the browser does not decode the body again.
                headers["accept-encoding"] = "gzip, deflate, br";

                // With MaxRedirects 0 a redirect response goes back to the browser, which issues
                // the next hop as a new routed request, so AuthScope is checked again on every
                // hop.
                IAPIResponse response = await route.FetchAsync(new RouteFetchOptions
                {
                    Headers = headers,
                    MaxRedirects = 0,
                    Timeout = fetchTimeout
                });
                var responseHeaders = new Dictionary<string, string>(response.Headers,
                    StringComparer.OrdinalIgnoreCase);
                responseHeaders.Remove("content-encoding");
                responseHeaders.Remove("content-length");
                await route.FulfillAsync(new RouteFulfillOptions
                {
                    Response = response,
                    Headers = responseHeaders
                });
            }
            else
            {
                await route.ContinueAsync();
            }
        }
        catch (Exception ex) when (ex is PlaywrightException or TimeoutException)
        {
            try
            {
                await route.AbortAsync();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Serialises Performance entries to JSON inside the page. Type "resource" yields name, times
    /// and transfer size (0 when missing); any other type value yields navigation timing entries. A
    /// null result or an evaluation error becomes an empty JSON array, the same format the failure
    /// result uses.
    /// </summary>
    private static async Task<string> GetPerformanceData(IPage page, string type)
    {
        try
        {
            var JS = type == "resource"
                ? @"JSON.stringify(performance.getEntriesByType('resource').map(r => ({
    name: r.name,
    startTime: r.startTime,
    duration: r.duration,
    transferSize: r.transferSize || 0
})))"
                : @"JSON.stringify(performance.getEntriesByType('navigation').map(n => ({
    type: n.type,
    startTime: n.startTime,
    duration: n.duration,
    domContentLoadedEventEnd: n.domContentLoadedEventEnd,
    loadEventEnd: n.loadEventEnd
})))";

            var result = await page.EvaluateAsync<string>(JS);
            return result ?? "[]";
        }
        catch
        {
            return "[]";
        }
    }

    /// <summary>
    /// Static cleanup for app shutdown. Closes the shared browser process.
    /// </summary>
    public static void Shutdown()
    {
        try
        {
            // The browser close gets at most 5 seconds; afterwards Playwright is disposed
            // regardless and the flag reset, so the next render runs full setup again.
            CloseSharedBrowserAsync().Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }

        playwright?.Dispose();
        playwright = null;
        playwrightInitialized = false;
    }
}
