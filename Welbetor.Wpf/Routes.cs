/*
 * Builds the app's routing tree in code instead of markup. A Router scans MainLayout's assembly
 * for routable components. A matched route is rendered through RouteView with MainLayout as its
 * default layout. An unmatched route shows a padded, white "Page not found" div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Welbetor.Pages.Shared;

namespace Welbetor.Wpf
{
    public class Routes : ComponentBase
    {
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed for each call site so Blazor's diffing can match frames
            // between renders. They start again at 0 inside each nested fragment builder.
            builder.OpenComponent<Router>(0);
            builder.AddAttribute(1, "AppAssembly", typeof(MainLayout).Assembly);
            builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<RouteData>)((routeData) => (foundBuilder) =>
            {
                foundBuilder.OpenComponent<RouteView>(0);
                foundBuilder.AddAttribute(1, "RouteData", routeData);
                foundBuilder.AddAttribute(2, "DefaultLayout", typeof(MainLayout));
                foundBuilder.CloseComponent();
            }));
            builder.AddAttribute(3, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((notFoundBuilder) =>
            {
                notFoundBuilder.OpenElement(0, "div");
                notFoundBuilder.AddAttribute(1, "style", "padding: 20px; color: white;");
                notFoundBuilder.AddContent(2, "Page not found");
                notFoundBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
