/*
 * Renders pages from local TestServer instances through RG, with one Browsers fixture shared by
 * the class. The tests check the status code, response headers, terminal URI, script-made HTML,
 * timing entries, redirect metadata, the first-party limit on credentials, the 524 timeout code
 * and the default User-Agent. TestServer takes a free loopback port, answers each request on its
 * own task, adds X-Test and records each request's path and headers for the assertions. The check
 * for installed browsers is tried against folders made in a temporary directory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenderGet.Core;
using Welbetor.Linux.Xplat;

namespace Welbetor.Tests;

/// <summary>
/// Renders pages of a small HTTP server on 127.0.0.1 through RG and Playwright, with the Chromium
/// that stubs/playwright-chromium.sh laid out.
/// </summary>
public class LinuxRenderTests : IClassFixture<LinuxRenderTests.Browsers>
{
    /// <summary>
    /// As the program does: browsers installed before the first render, Shutdown after the last.
    /// </summary>
    public sealed class Browsers : IAsyncLifetime
    {
        /// <summary>
        /// xUnit runs this once, before the first test in the class.
        /// </summary>
        public Task InitializeAsync() => RG.InstallBrowsers();

        public Task DisposeAsync()
        {
            // Runs after the last test in the class.
            RG.Shutdown();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Every render writes to stdout and is minimized; the timeout defaults to 20 and only the
    /// timeout test lowers it.
    /// </summary>
    private static RenderGetOptions Options(Uri uri, double timeout = 20) => new()
    {
        uri = uri, outfile = "stdout", timeoutRequest = timeout, minimized = true
    };

    [Fact]
    public void PageRendersWithScriptOutputHeadersAndTimings()
    {
        // "made by script" can only be in the HTML if /app.js was fetched and run.
        using var server = new TestServer(context => context.Request.Url!.AbsolutePath == "/app.js"
            ? ("text/javascript", "document.getElementById('x').textContent = 'made by script';")
            : ("text/html", "<p id=x>static</p><script src=/app.js></script>"));

        ResultJson result = new RG().RenderGetWrapper(Options(new Uri(server.Url, "/page")));

        Assert.Equal(200, result.code);
        // TestServer adds X-Test to every response, so finding it shows that response headers are
        // captured.
        Assert.Contains(result.headers, h => h.Key == "x-test" && h.Value == "yes");
        Assert.Equal(new Uri(server.Url, "/page"), result.terminalUri);
        Assert.Contains("made by script", result.html);
        Assert.Contains(result.resources, r => r.name.EndsWith("/app.js"));
        // A page with no redirects gives exactly one navigation entry, of type navigate.
        Assert.Equal("navigate", Assert.Single(result.navigations).type);
        Assert.Empty(result.__meta__.requestRedirects);
    }

    [Fact]
    public void RedirectLandsInTheMeta()
    {
        using var server = new TestServer(context =>
        {
            // Redirect sets the status and Location; the returned body is still written.
            if (context.Request.Url!.AbsolutePath == "/old")
            {
                context.Response.Redirect("/new");
            }
            return ("text/html", "<p>new</p>");
        });

        ResultJson result = new RG().RenderGetWrapper(Options(new Uri(server.Url, "/old")));

        Assert.Equal(200, result.code);
        Assert.Equal(new Uri(server.Url, "/new"), result.terminalUri);
        // Only the starting URL is listed; the terminal /new is not.
        Assert.Equal([new Uri(server.Url, "/old")], result.__meta__.requestRedirects);
    }

    [Fact]
    public void CredentialsReachOnlyTheFirstParty()
    {
        // Chromium refuses (net::ERR_FAILED) a loopback subresource of a page that the route
        // fulfilled, so the second party is reached by a main-frame redirect.
        using var other = new TestServer(_ => ("text/html", "<p>other</p>"));
        // Every request to the first server is redirected to /landing on the other.
        using var first = new TestServer(context =>
        {
            context.Response.Redirect(new Uri(other.Url, "/landing").ToString());
            return ("text/html", "");
        });
        RenderGetOptions rgo = Options(first.Url);
        // Credentials are given as scheme:value, and the request is expected to carry "Basic
        // dTpw".
        rgo.authorization = "Basic:dTpw";
        rgo.xAuthToken = "token-1";

        ResultJson result = new RG().RenderGetWrapper(rgo);

        Assert.Equal(200, result.code);
        Assert.Contains("<p>other</p>", result.html);
        var page = Assert.Single(first.Requests);
        Assert.Equal("Basic dTpw", page.Headers["Authorization"]);
        Assert.Equal("token-1", page.Headers["X-Auth-Token"]);
        // The predicate picks out /landing among any other requests the browser made to the other
        // server.
        var landing = Assert.Single(other.Requests, r => r.Path == "/landing");
        // The header indexer gives null when a header was not sent.
        Assert.Null(landing.Headers["Authorization"]);
        Assert.Null(landing.Headers["X-Auth-Token"]);
    }

    [Fact]
    public void PageThatDoesNotAnswerInTimeGives524()
    {
        // The answer comes long after the render: with Debian's Chromium, an answer that arrived
        // while RG closed the page sometimes left Playwright's page close waiting for good.
        using var server = new TestServer(_ =>
        {
            // The sleep lasts far longer than the 1-unit timeout below, so no answer arrives
            // during the render.
            Thread.Sleep(30000);
            return ("text/html", "late");
        });

        Assert.Equal(524, new RG().RenderGetWrapper(Options(server.Url, timeout: 1)).code);
    }

    [Fact]
    public void EmptyUserAgentGivesTheClientsAndRenderingGoesOnAfterSessionEnd()
    {
        using var server = new TestServer(_ => ("text/html", "<p>ok</p>"));
        // One RG instance is used on both sides of RenderSessionEnd.
        var rg = new RG();

        Assert.Equal(200, rg.RenderGetWrapper(Options(server.Url)).code);
        rg.RenderSessionEnd();
        // After the session ends, a render through the async entry point must still succeed.
        Assert.Equal(200, rg.RenderGetAsync(Options(server.Url)).GetAwaiter().GetResult().code);

        // Options sets no user agent, so every page request must carry the crawler's default.
        Assert.All(server.Requests.Where(r => r.Path == "/"),
            r => Assert.Equal(Welbetor.Crawler.Client.UserAgent, r.Headers["User-Agent"]));
    }

    [Fact]
    public void BrowsersCountAsInstalledOnlyWhenComplete()
    {
        // Imitates the browser folder layout: a complete chromium-1 with its marker file and a
        // headless shell without one.
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "chromium-1", "chrome-linux64"));
        File.WriteAllText(Path.Combine(root, "chromium-1", "INSTALLATION_COMPLETE"), "");
        Directory.CreateDirectory(Path.Combine(root, "chromium_headless_shell-1"));

        // The headless shell lacks INSTALLATION_COMPLETE, so the install as a whole counts as
        // incomplete.
        Assert.False(Utils.PlaywrightBrowsers.Installed(root));
        File.WriteAllText(Path.Combine(root, "chromium_headless_shell-1", "INSTALLATION_COMPLETE"), "");
        Assert.True(Utils.PlaywrightBrowsers.Installed(root));
        // A root that does not exist gives false instead of throwing.
        Assert.False(Utils.PlaywrightBrowsers.Installed(Path.Combine(root, "missing")));
        Directory.Delete(root, true);
    }
}

/// <summary>
/// An HTTP server on 127.0.0.1 that answers every request through the handler, with an X-Test
/// header, and records the requests it saw.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener listener = new();

    /// <summary>
    /// Concurrent because request tasks enqueue while the test thread reads.
    /// </summary>
    public ConcurrentQueue<(string Path, WebHeaderCollection Headers)> Requests { get; } = new();

    public Uri Url { get; }

    public TestServer(Func<HttpListenerContext, (string ContentType, string Body)> handler)
    {
        // Port 0 makes the system choose a free port; the probe is stopped so that HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = new Uri($"http://127.0.0.1:{port}/");
        // HttpListener prefixes must end with a slash, which Uri.ToString gives here.
        listener.Prefixes.Add(Url.ToString());
        listener.Start();
        // The accept loop runs in the background, so the constructor returns at once.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener this throws, and the loop ends.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request gets its own task, so a slow handler such as the 30-second sleep
                // holds up no other request.
                _ = Task.Run(() =>
                {
                    // Recorded before the handler runs, so the request is counted even if no
                    // answer is ever sent.
                    Requests.Enqueue((context.Request.Url!.AbsolutePath, (WebHeaderCollection)context.Request.Headers));
                    (string contentType, string body) = handler(context);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = contentType;
                    // Set after the handler, so it is also on redirect responses.
                    context.Response.Headers["X-Test"] = "yes";
                    try
                    {
                        context.Response.OutputStream.Write(bytes);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // the browser gave up on the request
                    }
                });
            }
        });
    }

    /// <summary>
    /// Closing the listener also ends the accept loop through GetContextAsync's exception.
    /// </summary>
    public void Dispose() => listener.Close();
}
