/*
 * Sets up client routing in code rather than markup: a Router scans this assembly for routable
 * components, renders a matched page inside MainLayout and moves focus to its heading, and shows a
 * fixed "page not found" message inside the same layout when no route matches.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using MelraNo.Ui.Layout;

namespace MelraNo.Ui;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        // The Router looks for routable components only in the assembly that contains this class.
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        builder.AddAttribute(2, "Found", (RenderFragment<RouteData>)RenderFound);
        builder.AddAttribute(10, "NotFound", (RenderFragment)RenderNotFound);
        builder.CloseComponent();
    }

    private static RenderFragment RenderFound(RouteData routeData) => builder =>
    {
        builder.OpenComponent<RouteView>(3);
        builder.AddComponentParameter(4, "RouteData", routeData);
        // MainLayout applies only to pages that declare no layout of their own.
        builder.AddComponentParameter(5, "DefaultLayout", typeof(MainLayout));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n        ");
        builder.OpenComponent<FocusOnNavigate>(7);
        builder.AddComponentParameter(8, "RouteData", routeData);
        // After each navigation to a matched page, focus moves to the first element matching "h1".
        builder.AddComponentParameter(9, "Selector", "h1");
        builder.CloseComponent();
    };

    private static void RenderNotFound(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LayoutView>(11);
        builder.AddComponentParameter(12, "Layout", typeof(MainLayout));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderNotFoundContent);
        builder.CloseComponent();
    }

    private static void RenderNotFoundContent(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(14, "<h1>Pagina non trovata</h1>\r\n            ");
        builder.AddMarkupContent(15, "<p class=\"muted\">La sezione richiesta non esiste.</p>");
    }
}
