/*
 * Starts a GTK application that, on each activation, fills a service collection with BlazorWebView
 * options and presents a 640 by 400 window around a BlazorWebView built from those services. It
 * then runs the main loop until the application quits and returns its exit status. NonUnique lets
 * several instances run side by side. Counter keeps a click count that each button press raises,
 * and its label is rebuilt from that count.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using WebKitGtk;

// A GTK window holding a BlazorWebView that shows the Counter component below.
var application = Gtk.Application.New("org.welbetor.GtkBlazor", Gio.ApplicationFlags.NonUnique);
application.OnActivate += (_, _) =>
{
    var services = new ServiceCollection();
    services.AddBlazorWebViewOptions(new BlazorWebViewOptions
    {
        RootComponent = typeof(Counter),
        HostPath = Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html"),
        OpenExternally = uri =>
        {
            // Links the page opens externally go to the system's default handler through shell
            // execution.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            return Task.CompletedTask;
        }
    });

    var window = Gtk.ApplicationWindow.New(application);
    window.Title = "GtkBlazor";
    window.SetDefaultSize(640, 400);
    window.SetChild(new BlazorWebView(services.BuildServiceProvider()));
    window.Present();
};
return application.RunWithSynchronizationContext(null);

public class Counter : ComponentBase
{
    private int clicks;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h1");
        builder.AddContent(1, "Blazor in WebKitGTK");
        builder.CloseElement();
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "style", "font-size: 24px; padding: 12px 24px");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => clicks++));
        builder.AddContent(5, clicks == 0 ? "Click me" : $"Clicked {clicks} times");
        builder.CloseElement();
    }
}
