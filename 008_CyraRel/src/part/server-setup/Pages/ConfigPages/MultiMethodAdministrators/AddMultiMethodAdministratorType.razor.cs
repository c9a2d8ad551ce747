/*
 * Renders the page at /addMultiMethodAdminType, where the user chooses which sign-in method the
 * new administrator will use before going on to the add page for that method. On initialization it
 * loads the translation, confirms the authentication type is "MultiMethod" and fetches the addable
 * method types. When fewer than two types are addable it redirects instead of asking; otherwise it
 * preselects the first type. The render tree is built by hand: a SettingsLayout wraps a radio list
 * whose change handler updates MethodType, and OnOk navigates using that choice.
 */
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators
{
    [Route("/addMultiMethodAdminType")]
    public class AddMultiMethodAdministratorType : ComponentBase
    {
        [Inject] public NavigationManager NavigationManager { get; set; } = null!;
        [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
        [Inject] public ILogger<AddMultiMethodAdministratorType> Logger { get; set; } = null!;
        [Inject] public TranslationCache TranslationCache { get; set; } = null!;
        [Inject] public SetupAdministrationService SetupAdministrationService { get; set; } = null!;

        public Translation Translation = null!;
        /// <summary>
        /// Starts empty so the render loop draws no radios before initialization finishes.
        /// </summary>
        public IReadOnlyList<string> AddableMethodTypes = Array.Empty<string>();
        public string? MethodType;
        public bool IsLoading = false;
        public string? ErrorMessage;

        protected override async Task OnInitializedAsync()
        {
            if (!SetupDatabaseServiceProvider.IsInitialized)
            {
                return;
            }

            IsLoading = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                Translation = await TranslationCache.GetTranslationAsync();

                // Any authentication type other than "MultiMethod" goes to the plain
                // add-administrator page.
                var type = await SetupAdministrationService.GetAuthenticationTypeAsync();
                if (type != "MultiMethod")
                {
                    NavigationManager.NavigateTo(Urls.AddAdministrator());
                    return;
                }

                var available = SetupAdministrationService.GetAddableMethodTypes(type);
                // Example: ["windows"] goes straight to that type's add page, an empty list goes
                // to the overview, and two or more types show the chooser.
                if (available.Count < 2)
                {
                    NavigationManager.NavigateTo(
                        available.Count == 1
                            ? Urls.AddMultiMethodAdministrator(available[0])
                            : Urls.MultiMethodAdministratorsOverview());
                    return;
                }

                AddableMethodTypes = available;
                // Preselecting the first type gives OnOk a value even if the user never changes
                // the selection.
                MethodType = available[0];
            }
            catch (Exception ex)
            {
                // The message is shown below the radio list by BuildMethodTypeList.
                ErrorMessage = ErrorMessageHelper.GetMessage(ex, Translation);
                Logger.LogError(ex, ex.Message);
            }
            finally
            {
                await base.OnInitializedAsync();
                IsLoading = false;
            }
        }

        /// <summary>
        /// Any type other than "windows" or "entra" gets the password label key.
        /// </summary>
        private static string GetLabelKey(string methodType) => methodType switch
        {
            "windows" => "setup.signInMethodWindows",
            "entra" => "setup.signInMethodEntra",
            _ => "setup.signInMethodPassword"
        };

        /// <summary>
        /// Uses the same fallback rule as GetLabelKey, applied to the description text.
        /// </summary>
        private static string GetDescriptionKey(string methodType) => methodType switch
        {
            "windows" => "setup.windowsAdministratorDescription",
            "entra" => "setup.entraAdministratorDescription",
            _ => "setup.cyveTorAdministratorDescription"
        };

        private void OnChange(ChangeEventArgs e)
        {
            // A null value is ignored, so the previous selection is kept.
            if (e.Value is not null)
            {
                MethodType = e.Value.ToString();
            }
        }

        /// <summary>
        /// Returns a Task so it fits the Func&lt;Task&gt; that the layout receives as OnOk.
        /// </summary>
        private Task OnOk()
        {
            if (MethodType is not null)
            {
                NavigationManager.NavigateTo(Urls.AddMultiMethodAdministrator(MethodType));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders;
        /// keep them unique and in source order when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SettingsLayout>(0);
            builder.AddComponentParameter(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.adminTitle"));
            builder.AddComponentParameter(2, "ShowOkButton", false);
            builder.AddComponentParameter(3, "OnOk", new Func<Task>(OnOk));
            builder.AddComponentParameter(4, "BackUrl", Urls.MultiMethodAdministratorsOverview());
            builder.AddComponentParameter(5, "AllowOnEnter", false);
            builder.AddComponentParameter(6, "IsLoading", IsLoading);
            // This callback lets the layout write its loading flag back into IsLoading.
            builder.AddComponentParameter(7, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
            // The method group is cast to RenderFragment so the layout renders the radio list as
            // its child content.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildMethodTypeList);
            builder.CloseComponent();
        }

        private void BuildMethodTypeList(RenderTreeBuilder builder)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "d-flex flex-column gap-24px");
            // Each type gets one block holding a radio with its label and a description paragraph;
            // the sequence numbers repeat on each pass, as Blazor expects inside loops.
            foreach (var methodType in AddableMethodTypes)
            {
                builder.OpenElement(11, "div");
                builder.OpenElement(12, "label");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "type", "radio");
                // A shared name groups the radios, so the browser allows only one to be selected.
                builder.AddAttribute(15, "name", "administratorType");
                builder.AddAttribute(16, "value", methodType);
                builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
                // The checked state follows MethodType, so the preselected first type shows as
                // chosen.
                builder.AddAttribute(18, "checked", MethodType == methodType);
                builder.CloseElement();
                builder.AddMarkupContent(19, "\r\n                    ");
                builder.AddContent(20, Translation?.Mapper.GetValueOrDefault(GetLabelKey(methodType)));
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n                ");
                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "ps-32px radio-helper-text");
                builder.AddContent(24, Translation?.Mapper.GetValueOrDefault(GetDescriptionKey(methodType)));
                builder.CloseElement();
                builder.CloseElement();
            }

            // The error paragraph is added only when there is a non-empty message.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "input-error-message");
                builder.AddContent(27, ErrorMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
