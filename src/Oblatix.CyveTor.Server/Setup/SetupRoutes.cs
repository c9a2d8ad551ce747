using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using RouteData = Microsoft.AspNetCore.Components.RouteData;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Routes the setup's addresses to its pages (the routable components of this program), in <see cref="MainLayout"/>
/// unless a page names another layout.
/// </summary>
public class SetupRoutes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(SetupRoutes).Assembly);
        builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(0);
            found.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            found.AddComponentParameter(2, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
