using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.CyveTor.Server.Setup.Components;

/// <summary>
/// The notice after an administrator was added: a success, or a warning (e.g. added as archived); nothing without a
/// message.
/// </summary>
public class AddAdministratorNotice : ComponentBase
{
    [Parameter] public string? Message { get; set; }

    [Parameter] public bool IsWarning { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrEmpty(Message))
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", IsWarning ? "alert-box warning-alert" : "alert-box success-alert");
        builder.OpenComponent<Icon>(2);
        builder.AddComponentParameter(3, nameof(Icon.Name), IsWarning ? "alert-triangle" : "check-circle");
        builder.AddComponentParameter(4, nameof(Icon.Color), IsWarning ? "var(--yellow-900)" : "var(--green-700)");
        builder.CloseComponent();
        builder.OpenElement(5, "p");
        builder.AddContent(6, Message);
        builder.CloseElement();
        builder.CloseElement();
    }
}
