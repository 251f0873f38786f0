/*
 * Renders one absolute http or https URL through RG and writes a version headline, then the result
 * as JSON, to standard output, flushing before the WPF application shuts down. Any other URL gets
 * only a code 400 result and exit code 1; a render gives exit code 0 whatever its result holds.
 */
using Welbetor.Utils;
using RenderGet.Core;
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Welbetor.Wpf.Xplat;

namespace Welbetor.Wpf;

internal static class HeadlessRender
{
	public static void RunAndExit(string rawUrl, double timeoutRequest = 30.0, double timeoutPostJsRenderedReady = 0.0)
	{
		Console.OutputEncoding = Encoding.UTF8;
		string welbetorHttpHeadline = "WELBETOR/1 " + Settings.ApplicationVersion;
		if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? parsedUrl) || (parsedUrl.Scheme != Uri.UriSchemeHttp && parsedUrl.Scheme != Uri.UriSchemeHttps)) {
			Console.Out.WriteLine(welbetorHttpHeadline);
			Console.Out.Write(JsonSerializer.Serialize(new ResultJson(400)));
			Console.Out.Flush();
			Application.Current.Shutdown(1);
			return;
		}

		var renderGetOptions = new RenderGetOptions(parsedUrl, "stdout", timeoutRequest, timeoutPostJsRenderedReady, true, false, string.Empty, string.Empty, string.Empty);

		// The render is waited on synchronously through Task.Run, so its work starts on a pool
		// thread rather than on this one.
		var result = Task.Run(() => new RG().RenderGetWrapper(renderGetOptions))
			.GetAwaiter()
			.GetResult();
		Console.Out.WriteLine(welbetorHttpHeadline);
		Console.Out.Write(JsonSerializer.Serialize(result));
		Console.Out.Flush();

		Application.Current.Shutdown(0);
	}
}
