/*
 * Layout that places the routed Body inside two nested container divs and renders nothing else.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public class ExitLayout : LayoutComponentBase
{
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "mx-auto px-2 content-container p-0");
		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "main-container-body");
		builder.AddContent(4, Body);
		builder.CloseElement();
		builder.CloseElement();
	}
}
