/*
 * Renders one empty i element carrying the icon's name, size and optional colour as attributes,
 * for the page's script to draw.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.CyveTor.Server.Setup.Components;

/// <summary>
/// A Lucide icon by name; the page's <c>createLucideIcons</c> script draws it after rendering.
/// </summary>
public class Icon : ComponentBase
{
    [Parameter] public string Name { get; set; } = null!;

    /// <summary>
    /// Used for both width and height, so the icon is square; 24 unless the parent sets it.
    /// </summary>
    [Parameter] public int Size { get; set; } = 24;

    [Parameter] public string? Color { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "i");
        builder.AddAttribute(1, "data-lucide", Name);
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        // A null value makes Blazor leave the style attribute out where no colour is given.
        builder.AddAttribute(4, "style", Color == null ? null : $"color: {Color}");
        builder.CloseElement();
    }
}
