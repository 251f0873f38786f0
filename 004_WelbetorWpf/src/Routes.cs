/*
 * Builds the root Blazor component in code rather than markup. A Router scans the assembly that
 * contains MainLayout for routable pages. A matched page renders through RouteView with MainLayout
 * as its default layout. An unmatched address shows a plain "Page not found" message.
 */
using Microsoft.AspNetCore.Components;
using Welbetor.Pages.Shared;

namespace Welbetor.Wpf;

public class Routes : ComponentBase
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The sequence numbers must stay fixed for each call site, because the renderer compares
        // trees by them; each nested fragment builder starts its own numbering at 0.
        builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        builder.AddAttribute(1, nameof(Microsoft.AspNetCore.Components.Routing.Router.AppAssembly), typeof(MainLayout).Assembly);
        builder.AddAttribute(2, nameof(Microsoft.AspNetCore.Components.Routing.Router.Found), (RenderFragment<RouteData>)((RouteData routeData) => (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder foundBuilder) =>
        {
            foundBuilder.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(0);
            foundBuilder.AddAttribute(1, nameof(Microsoft.AspNetCore.Components.RouteView.RouteData), routeData);
            foundBuilder.AddAttribute(2, nameof(Microsoft.AspNetCore.Components.RouteView.DefaultLayout), typeof(MainLayout));
            foundBuilder.CloseComponent();
        }));
        builder.AddAttribute(3, nameof(Microsoft.AspNetCore.Components.Routing.Router.NotFound), (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder notFoundBuilder) =>
        {
            notFoundBuilder.OpenElement(0, "div");
            notFoundBuilder.AddAttribute(1, "style", "padding: 20px; color: white;");
            notFoundBuilder.AddContent(2, "Page not found");
            notFoundBuilder.CloseElement();
        }));
        builder.CloseComponent();
    }
}
