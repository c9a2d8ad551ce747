/*
 * Error page at /error that takes a message and a return URL from the query string, loads the
 * current translation once during initialization, and re-runs the JavaScript icon setup after each
 * render.
 */
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Error;

[Route("/error")]
public partial class Error : ComponentBase
{
    public Translation? Translation;

    /// <summary>
    /// Declared non-null, but both values are null when the query string omits them.
    /// </summary>
    [Parameter] [SupplyParameterFromQuery(Name = "message")] public string Message { get; set; } = null!;
    [Parameter] [SupplyParameterFromQuery(Name = "returnUrl")] public string ReturnUrl { get; set; } = null!;

    [Inject] public NavigationManager NavigationManager { get; set; } = null!;

    [Inject] public TranslationCache TranslationCache { get; set; } = null!;

    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        Translation = await TranslationCache.GetTranslationAsync();
        await base.OnInitializedAsync();
    }
    
    /// <summary>
    /// Runs after every render, not only the first, so icons in markup rendered later are created
    /// too.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await JsRuntime.InvokeVoidAsync("createLucideIcons");
    }
}
