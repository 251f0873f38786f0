using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Welbetor.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RenderGet.Core;

namespace Welbetor.Wpf.Xplat
{
  public class RG : IRenderGet
  {
    [Flags]
    public enum DwmWindowAttribute : uint
    {
      DWMWA_NCRENDERING_ENABLED = 1,
      DWMWA_NCRENDERING_POLICY,
      DWMWA_TRANSITIONS_FORCEDISABLED,
      DWMWA_ALLOW_NCPAINT,
      DWMWA_CAPTION_BUTTON_BOUNDS,
      DWMWA_NONCLIENT_RTL_LAYOUT,
      DWMWA_FORCE_ICONIC_REPRESENTATION,
      DWMWA_FLIP3D_POLICY,
      DWMWA_EXTENDED_FRAME_BOUNDS,
      DWMWA_HAS_ICONIC_BITMAP,
      DWMWA_DISALLOW_PEEK,
      DWMWA_EXCLUDED_FROM_PEEK,
      DWMWA_CLOAK,
      DWMWA_CLOAKED,
      DWMWA_FREEZE_REPRESENTATION,
      DWMWA_LAST
    }

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(
      nint hwnd, DwmWindowAttribute dwAttribute,
      ref int pvAttribute, int cbAttribute);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
      nint hWnd, nint hWndInsertAfter,
      int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(
      nint hWnd, int nCmdShow);

    private const int SW_MINIMIZE = 6;
    private const int SW_RESTORE = 9;
    private const uint SWP_NOACTIVATE = 0x0010;

    public bool IsAvailable() => true;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public ResultJson RenderGetWrapper(RenderGetOptions rgo)
    {
      // Ensure we're not on an STA thread
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
      {
        throw new InvalidOperationException("RenderGetWrapper cannot be called from STA threads. Use Task.Run() to invoke from a background thread.");
      }
      
      ResultJson? result = null;
      Exception? error = null;
      
      // Create a dedicated STA thread for WebView2
      var completed = new ManualResetEventSlim(false);
      var thread = new Thread(() =>
      {
        try
        {
          // Get the dispatcher for this thread
          var dispatcher = Dispatcher.CurrentDispatcher;
          
          // The render is queued before Dispatcher.Run so that it starts only once the message
          // loop is pumping; WebView2 needs that loop to complete its awaits.
          dispatcher.BeginInvoke(async () =>
          {
            try
            {
              result = await RenderGetAsync(rgo);
            }
            catch (Exception ex)
            {
              error = ex;
              Console.Error.WriteLine($"Error: {ex}");
            }
            finally
            {
              // Shutting down the dispatcher from finally makes Dispatcher.Run return on success
              // and failure alike, so completed is always set.
              dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }
          });
          
          // Run the dispatcher to drive the UI thread
          Dispatcher.Run();
        }
        catch (Exception ex)
        {
          error = ex;
          Console.Error.WriteLine($"Thread error: {ex}");
        }
        finally
        {
          completed.Set();
        }
      });
      
      // WPF windows and WebView2 require an STA thread, which is why the caller must not already
      // be on one.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      
      // Wait for completion with timeout; a render still running then has its dispatcher shut
      // down, which closes its window and ends the thread.
      if (!completed.Wait(TimeSpan.FromSeconds(rgo.timeoutRequest + 15)))
      {
        Dispatcher.FromThread(thread)?.BeginInvokeShutdown(DispatcherPriority.Normal);
      }
      
      if (error is not null)
      {
        Console.Error.WriteLine($"Captured error: {error}");
      }
      
      // The outer wait can run out before the thread finishes, or the render can fail; either way
      // the caller gets a 524 result with zero timings instead of an exception.
      return result ?? new ResultJson(rgo.uri, rgo.uri, 524, [], 0, 0, string.Empty, "[]", "[]");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task<ResultJson> RenderGetAsync(RenderGetOptions rgo)
    {
      var window = new Window
      {
        Width = Conf.WindowsWindowWidth,
        Height = Conf.WindowsWindowHeight,
        WindowStartupLocation = WindowStartupLocation.Manual,
        Left = 50,
        Top = rgo.minimized ? -2400 : 50,
        ShowInTaskbar = true,
        WindowStyle = WindowStyle.SingleBorderWindow,
        ResizeMode = ResizeMode.CanResize
      };
      var grid = new Grid();
      window.Content = grid;
      var webView = new WebView2
      {
        CreationProperties = new CoreWebView2CreationProperties
        {
          UserDataFolder = global::RenderGet.Core.Utils.GetProfileDirectory()
        }
      };
      grid.Children.Add(webView);

      // Set the title to indicate this is a RenderGet window.
      int maxURL = 20;
      // Long URLs are cut to 20 characters plus an ellipsis, so a 30-character URL becomes its
      // first 20 characters followed by "…".
      string sURL = rgo.uri.AbsoluteUri.Length <= maxURL ? rgo.uri.AbsoluteUri : rgo.uri.AbsoluteUri.Substring(0, maxURL) + "…";
      window.Title = String.Format("RenderGet [⤓{0}]", sURL);

      // Optionally add welbetor logo to title bar if local file exists.
      var iconFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welbetor.ico");
      if (File.Exists(iconFile))
      {
        // A bad icon file must not stop the render, so load errors are ignored.
        try { window.Icon = new BitmapImage(new Uri(iconFile)); } catch { }
      }

      // Show the window.
      window.Show();
      // Yielding once lets the window get its native handle before the handle is read below.
      await Task.Delay(1);

      // Prevent DWM from animating window (e.g., when hiding), as this causes flickering.
      var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
      int disableTransitions = 1;
      DwmSetWindowAttribute(hwnd, DwmWindowAttribute.DWMWA_TRANSITIONS_FORCEDISABLED, ref disableTransitions, Marshal.SizeOf(typeof(int)));

      // Keep window minimized without stealing focus
      if (rgo.minimized)
      {
        window.WindowState = WindowState.Minimized;
        await Task.Delay(100); // Wait for minimize animation to complete.
        // After the minimize, the restore position is set back on-screen, and SWP_NOACTIVATE keeps
        // focus with the user's current window.
        SetWindowPos(hwnd, IntPtr.Zero, 50, 50, Conf.WindowsWindowWidth, Conf.WindowsWindowHeight, SWP_NOACTIVATE);
      }

      BrowserWindowState? bws = null;
      try
      {
        using (var bes = new BrowserEventSequencer(webView, bws = new BrowserWindowState(window, webView, rgo)))
        {
          await webView.EnsureCoreWebView2Async();

          // This will close the browser window if we're catching a blocker.
          BrowserWindowState.OuterWatcher(bws).ContinueWith(task =>
          {
            if (!task.Result){
              double sec = bws.GetRequestSeconds();
              ResultJson result = new ResultJson(rgo.uri, rgo.uri, 524, [], sec, sec,
                  string.Empty, "[]", "[]");
              bws.Result = result;
              window.Dispatcher.Invoke(() => { window.Close(); });
            }
          });

          // This will setup the attached browser event handlers for coordination.
          await bes.InitializeWebview();
        
          // Wait for result to be generated.
          while (!bws.Errored && (!bws.Completed || bws.Result == null))
          {
            await Task.Delay(32);

            // Escape if we exceed our timeout while waiting on something.
            if (bws.GetRequestSeconds() >= rgo.timeoutRequest)
            {
              double sec = bws.GetRequestSeconds();
              ResultJson result = new ResultJson(rgo.uri, rgo.uri, 524, [], sec, sec,
                  string.Empty, "[]", "[]");
              bws.Result = result;
              break;
            }
          }

          // An error can leave the loop with no result, and that surfaces as an exception to
          // RenderGetWrapper, which maps it to 524.
          if (bws.Result == null)
          {
            throw new Exception(string.Format("RenderGet failed to generate a result for {0}",
              rgo.uri.AbsoluteUri));
          }

          // Close the window and wait for completion before returning. A window already closed
          // (by the outer watcher or the user) has no presentation source and raises Closed no
          // more, so it is not waited for.
          var closeTcs = new TaskCompletionSource<bool>();
          window.Closed += (s, e) => closeTcs.TrySetResult(true);
          if (PresentationSource.FromVisual(window) != null)
          {
            window.Close();
            await closeTcs.Task;
          }
          
          return bws.Result;
        }
      }
      finally
      {
        bws?.Dispose();
      }
    }
  }
}
