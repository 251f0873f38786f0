using System.Text.Json;
using RenderGet.Core;
using Welbetor.Linux.Xplat;

// Renders the URL given on the command line in headless Chromium and prints the result as JSON.
if (args.Length < 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out Uri? uri))
{
    Console.Error.WriteLine("usage: LinuxRender URL");
    return 1;
}

await RG.InstallBrowsers();
ResultJson result = new RG().RenderGetWrapper(new RenderGetOptions
{
    uri = uri,
    outfile = "stdout",
    timeoutRequest = 30,
    timeoutPostJsRenderedReady = 2,
    minimized = true
});
Console.WriteLine(JsonSerializer.Serialize(result, ResultJsonContext.Default.ResultJson));
RG.Shutdown();
return 0;
