/*
 * Reusable frame for settings pages, with title, description, content and footer buttons all
 * driven by parameters. IsLoading and CancellationTokenSource can be bound both ways: each setter
 * stores a new value and reports it through the matching Changed callback. After every render it
 * asks the page script to create Lucide icons for the new markup. Pressing Enter runs OnOk unless
 * that is turned off, loading is under way or no handler is set.
 */
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts
{
    public partial class SettingsLayout : ComponentBase
    {
        private CancellationTokenSource? _cancellationTokenSource;
        private bool _isLoading;

        [Parameter]
        public RenderFragment? ChildContent { get; set; }

        [Parameter]
        public RenderFragment? AdditionalFooterButtons { get; set; }

        [Parameter]
        public RenderFragment? TitleActions { get; set; }

        [Parameter]
        public bool TitleOnTop { get; set; }

        [Parameter]
        public CancellationTokenSource? CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set
            {
                // Returning on an equal value stops the callback from firing again when the parent
                // passes back the value it just got.
                if (_cancellationTokenSource == value) return;
                _cancellationTokenSource = value;
                CancellationTokenSourceChanged.InvokeAsync(value);
            }
        }

        [Parameter]
        public EventCallback<CancellationTokenSource?> CancellationTokenSourceChanged { get; set; }

        [Parameter]
        public string? Title { get; set; }

        [Parameter]
        public string? Description { get; set; }

        [Parameter]
        public bool ShowOkButton { get; set; } = true;

        [Parameter]
        public bool ShowFinishButton { get; set; }

        [Parameter]
        public bool ShowNextButton { get; set; } = true;

        [Parameter]
        public bool AllowOnEnter { get; set; } = true;

        [Parameter]
        public bool HideAllButtons { get; set; }

        [Parameter]
        public bool OffsetAdditionalButtons { get; set; }

        [Parameter]
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                IsLoadingChanged.InvokeAsync(value);
            }
        }

        [Parameter]
        public EventCallback<bool> IsLoadingChanged { get; set; }

        [Parameter]
        public string? BackUrl { get; set; }

        /// <summary>
        /// Enter handling calls this handler, and only when it is set.
        /// </summary>
        [Parameter]
        public Func<Task>? OnOk { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        public TranslationCache TranslationCache { get; set; } = null!;

        [Inject]
        public IJSRuntime JsRuntime { get; set; } = null!;

        public Translation? Translation;

        protected override async Task OnInitializedAsync()
        {
            Translation = await TranslationCache.GetTranslationAsync(ct: CancellationToken.None);

            await base.OnInitializedAsync();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // firstRender is ignored, so icons are created again after each render and markup
            // added later also gets its icons.
            await JsRuntime.InvokeVoidAsync("createLucideIcons");
        }

        private async Task OnEnter(KeyboardEventArgs e)
        {
            // Code is lowercased before the match, so "Enter" matches but "NumpadEnter" becomes
            // "numpadenter" and does not.
            if (e.Code?.ToLowerInvariant() == "enter" && AllowOnEnter && !IsLoading && OnOk != null)
            {
                await OnOk.Invoke();
            }
        }
    }
}
