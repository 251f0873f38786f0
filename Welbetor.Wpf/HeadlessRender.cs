using System.Text;
using System.Text.Json;
using Welbetor.Utils;
using Welbetor.Wpf.Xplat;
using RenderGet.Core;

namespace Welbetor.Wpf;

/// <summary>
/// Headless mode: renders a URL off-screen, prints a version banner
/// ("<c>WELBETOR/2 {version}</c>") and the JSON result on STDOUT, then shuts the
/// application down. Request headers (User-Agent / Authorization / X-Auth-Token)
/// arrive on STDIN (see <see cref="HeadlessRenderHeaders"/>).
/// </summary>
internal static class HeadlessRender
{
    /// <summary>
    /// Callers read STDOUT as exactly two parts, the version line and then one JSON object, on
    /// success and on a rejected URL alike. The exit code is 1 when the URL is rejected and 0 once
    /// a render has run.
    /// </summary>
    public static void RunAndExit(string rawUrl, double timeoutRequest = 30,
        double timeoutPostJsRenderedReady = 0)
    {
        Console.OutputEncoding = Encoding.UTF8;
        var version = $"WELBETOR/2 {Settings.ApplicationVersion}";

        // Only absolute http or https URLs go on to the renderer; anything else, including a
        // relative path or a file URL, gets a 400 result without reading STDIN.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Console.Out.WriteLine(version);
            Console.Out.Write(JsonSerializer.Serialize(new ResultJson(400), ResultJsonContext.Default.ResultJson));
            Console.Out.Flush();
            System.Windows.Application.Current.Shutdown(1);
            return;
        }

        // STDIN is read only after the URL passes, so a rejected URL never waits on header input.
        var req = HeadlessRenderHeaders.ReadStdin();

        var opts = new RenderGetOptions
        {
            uri = uri,
            outfile = "stdout",
            timeoutRequest = timeoutRequest,
            timeoutPostJsRenderedReady = timeoutPostJsRenderedReady,
            minimized = true, // no visible window
            clearProfile = false,
            userAgent = req.userAgent,
            authorization = req.authorization,
            xAuthToken = req.xAuthToken
        };

        // Render off the UI thread (Task.Run = thread-pool).
        var result = Task.Run(() => new RG().RenderGetWrapper(opts)).GetAwaiter().GetResult();

        // The banner is written after the render so nothing else is printed between it and the
        // JSON.
        Console.Out.WriteLine(version);
        Console.Out.Write(JsonSerializer.Serialize(result, ResultJsonContext.Default.ResultJson));
        Console.Out.Flush();
        System.Windows.Application.Current.Shutdown(0);
    }
}
