using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// The setup's HTML page: its pages run interactively on the server (no prerendering, so that a page's first
/// render already has the database connection), with the scripts that the pages call.
/// </summary>
public class SetupApp : ComponentBase
{
    // createLucideIcons draws the Lucide icons where the Lucide script is on the page; load3Seconds waits while the
    // Windows service starts; showPassword shows or hides the password inputs.
    private const string Scripts = """
        <script>
            window.createLucideIcons = () => window.lucide?.createIcons();
            window.load3Seconds = () => new Promise(resolve => setTimeout(resolve, 3000));
            window.showPassword = () => document.querySelectorAll('.password-input')
                .forEach(input => input.type = input.type === 'password' ? 'text' : 'password');
        </script>
        """;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, """<meta charset="utf-8" /><meta name="viewport" content="width=device-width, initial-scale=1.0" /><base href="/" /><title>CyveTor Server Setup</title>""");
        builder.OpenComponent<HeadOutlet>(5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(6, "body");
        builder.OpenComponent<SetupRoutes>(7);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(8, """<script src="_framework/blazor.web.js"></script>""");
        builder.AddMarkupContent(9, Scripts);
        builder.CloseElement();
        builder.CloseElement();
    }
}
