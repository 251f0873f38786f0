using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using WebKitGtk;

namespace Welbetor.Tests;

/// <summary>
/// The BlazorWebView in a GTK window (under Xvfb), on Debian's WebKitGTK through the stand-in
/// binding; GTK runs on a thread of its own.
/// </summary>
public class GtkBlazorTests
{
    /// <summary>
    /// Bounds every wait in the test: creation of the view, each render, each script evaluation and
    /// the GTK thread's exit.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public void ComponentRendersTakesClicksAndTheViewStaysOnApp()
    {
        using var server = new TestServer(_ => ("text/html", "<p>elsewhere</p>"));
        var created = new TaskCompletionSource<BlazorWebView>();
        // NonUnique keeps GApplication from looking for an instance already running, so activation
        // happens in this process.
        var application = Gtk.Application.New("org.welbetor.Tests", Gio.ApplicationFlags.NonUnique);
        // Activate fires on the GTK thread once Run starts; completing created is the only way the
        // test thread gets the view.
        application.OnActivate += (_, _) =>
        {
            var services = new ServiceCollection().AddBlazorWebViewOptions(new BlazorWebViewOptions
            {
                RootComponent = typeof(ClickCounter),
                HostPath = Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html")
            });
            var view = new BlazorWebView(services.BuildServiceProvider());
            var window = Gtk.ApplicationWindow.New(application);
            window.SetChild(view);
            window.Present();
            created.SetResult(view);
        };
        // RunWithSynchronizationContext blocks until Quit; as a background thread it cannot keep
        // the test process alive if Join times out.
        var gtk = new Thread(() => application.RunWithSynchronizationContext(null));
        gtk.IsBackground = true;
        gtk.Start();
        try
        {
            // If activation does not happen within Wait, this throws and the finally block still
            // quits GTK.
            BlazorWebView view = created.Task.WaitAsync(Wait).Result;
            // The first render, before any click, reports 0.
            Assert.Equal(0, NextRender());

            // The click runs the onclick callback, clicks becomes 1 and the re-render queues 1.
            view.EvaluateJavascriptAsync("document.querySelector('button').click()").Wait(Wait);
            Assert.Equal(1, NextRender());

            // The view is sent to a page that is not the app, and the assertions below expect it
            // to stay on the app.
            view.LoadUri(server.Url.ToString());
            // A request reaching the server proves the navigation was attempted; the sleep gives
            // the view time to settle before its URI is read.
            Assert.True(SpinWait.SpinUntil(() => !server.Requests.IsEmpty, Wait));
            Thread.Sleep(1000);
            var uri = new TaskCompletionSource<string?>();
            // Returning false removes the idle callback after its single run.
            GLib.Functions.IdleAdd(0, () =>
            {
                uri.SetResult(view.GetUri());
                return false;
            });
            Assert.StartsWith("app://localhost/", uri.Task.WaitAsync(Wait).Result);
            view.EvaluateJavascriptAsync("document.querySelector('button').click()").Wait(Wait);
            // A count of 2 rather than 1 shows that the same component instance, with its state,
            // still takes clicks.
            Assert.Equal(2, NextRender());
        }
        finally
        {
            // Quit has to run on the GTK thread; once it does, Run returns and Join can finish.
            GLib.Functions.IdleAdd(0, () =>
            {
                application.Quit();
                return false;
            });
            gtk.Join(Wait);
        }
    }

    /// <summary>
    /// Takes render counts in order, so each render must be consumed before the next one is
    /// checked; fails with "no render" after Wait.
    /// </summary>
    private static int NextRender()
    {
        Assert.True(ClickCounter.Renders.TryTake(out int clicks, Wait), "no render");
        return clicks;
    }

    private class ClickCounter : ComponentBase
    {
        /// <summary>
        /// Static so that the test thread can read it; BlockingCollection lets TryTake block until
        /// a render arrives.
        /// </summary>
        public static readonly BlockingCollection<int> Renders = new();

        private int clicks;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            // Creating the callback with this as receiver makes Blazor re-render the component
            // after the handler runs.
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create(this, () => clicks++));
            builder.AddContent(2, clicks);
            builder.CloseElement();
        }

        /// <summary>
        /// Runs after every render, the first included, and queues the count that was just shown.
        /// </summary>
        protected override void OnAfterRender(bool firstRender) => Renders.Add(clicks);
    }
}
