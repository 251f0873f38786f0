using System.Diagnostics;
using RenderGet.Core;
using Microsoft.Web.WebView2.Core;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;

namespace Welbetor.Wpf.Xplat;
/// <summary>
/// Shared state for one load, written by the sequencer's event handlers and read by the outer
/// watcher. After Dispose the getters return null.
/// </summary>
internal class BrowserWindowState : IDisposable
{
	private Window? window;
	private RenderGetOptions? rgo;
	private WebView2? webView2;
	private List<KeyValuePair<string,string>> simpleHeaders;
	private Stopwatch? responseTimer;

	/// <summary>
	/// A simple state class to assist the asychronous methods of CoreWebView2,
	/// which is heavily event-dependent.
	/// </summary>
	/// <param name="window"></param>
	/// <param name="webview2"></param>
	/// <param name="rgo"></param>
	public BrowserWindowState(Window window, WebView2 webview2, RenderGetOptions rgo)
	{
		this.webView2 = webview2;
		this.window = window;
		this.rgo = rgo;
		this.simpleHeaders = new List<KeyValuePair<string,string>>();
		this.responseTimer = new Stopwatch();
		this.Completed = false;
		this.Errored = false;
		this.Closed = false;
		this.Result = null;
	}

	/// <summary>
	/// A basic completion flag, to be set when the navigation has completed and the result is available.
	/// </summary>
	public bool Completed { get; set; }

	/// <summary>
	/// A basic error flag, to be set whenever an error in the rendering process has occurred.
	/// </summary>
	public bool Errored { get; set; }

	/// <summary>
	/// A basic closed flag, to be set whenever the window has been closed.
	/// </summary>
	public bool Closed { get; set; }

	/// <summary>
	/// The browser window.
	/// </summary>
	public Window? BrowserWindow { get; private set; }

	/// <summary>
	/// The produced result, if any.  This object is intended to be JSON serialized for the calling process.
	/// </summary>
	public ResultJson? Result { get; set; }

	/// <summary>
	/// The result response code.
	/// </summary>
	public int Code { get; set; }

	/// <summary>
	/// A terminal URI, which may be different than the source URI due to various redirections.
	/// </summary>
	public Uri? TerminalUri { get; set; }

	public void RequestTimerStart()
	{
		this.responseTimer!.Start();
	}

	public void RequestTimerStop()
	{
		this.responseTimer!.Stop();
	}

	public double GetRequestSeconds()
	{
		// After Dispose this returns 0 rather than throwing.
		return this.responseTimer?.Elapsed.TotalSeconds ?? 0;
	}

	public List<KeyValuePair<string,string>> GetSimpleHeaders()
	{
		return this.simpleHeaders;
	}

	public RenderGetOptions? GetRenderGetOptions()
	{
		return this.rgo;
	}

	public WebView2? GetWebView2()
	{
		return this.webView2;
	}

	public Window? GetWindow()
	{
		return this.window;
	}

	public void AddHeaders(CoreWebView2HttpResponseHeaders webView2Headers)
	{
		if (webView2Headers != null)
		{
			// Each call replaces the stored headers, so the list holds only the last response
			// passed in.
			this.simpleHeaders.Clear();
			foreach (var header in webView2Headers)
			{
				this.simpleHeaders.Add(header);
			}
		}
	}

	#region IDisposable Members

	public void Dispose()
	{
		this.window = null;
		this.webView2 = null;
		this.rgo = null;
		this.simpleHeaders?.Clear();
		// Any later call to GetSimpleHeaders or AddHeaders on this instance gets null or throws.
		this.simpleHeaders = null;
		this.responseTimer?.Stop();
		this.responseTimer = null;

		// Let the garbage collector mostly handle finalization instead of finalizing these objects.
		GC.SuppressFinalize(this);
	}

	#endregion IDisposable Members

}
