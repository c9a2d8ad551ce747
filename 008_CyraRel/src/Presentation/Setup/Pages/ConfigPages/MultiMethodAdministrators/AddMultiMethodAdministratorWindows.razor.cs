/*
 * Renders a settings page that adds a Windows user as an administrator, on top of a shared
 * directory page base. The base supplies the state and handlers: Username, Suggestions,
 * SearchHintKey, ErrorMessage, WasFormValidated, IsLoading and CancellationTokenSource, plus
 * OnUsernameInput, PickAccount and AddAdmin. Typing goes to OnUsernameInput, and the suggestions,
 * hint and error shown on the next render are read back from that state. Picking a suggestion or
 * pressing the add button hands control back to the base through PickAccount or AddAdmin.
 */
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/addMultiMethodAdminWindows")]
public class AddMultiMethodAdministratorWindows : AddMultiMethodAdministratorDirectoryPageBase
{
    /// <summary>
    /// Fixes the method type the base class works with to "windows"; the rest of this class only
    /// draws the form.
    /// </summary>
    protected override string PageMethodType => "windows";

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders;
    /// renumbering or computing them would make it rebuild or mismatch elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SettingsLayout>(0);
        __builder.AddComponentParameter(1, "Title", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Translation?.Mapper.GetValueOrDefault("setup.adminTitle")));
        __builder.AddComponentParameter(2, "Description", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Translation?.Mapper.GetValueOrDefault("setup.windowsUsers")));
        // The layout's own OK and Next buttons are hidden, yet OnOk still points at the same
        // AddAdmin that the green button in the body calls.
        __builder.AddComponentParameter(3, "ShowOkButton", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
        __builder.AddComponentParameter(4, "ShowNextButton", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
        __builder.AddComponentParameter(5, "OnOk", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Func<global::System.Threading.Tasks.Task>?>(AddAdmin));
        __builder.AddComponentParameter(6, "BackUrl", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Urls.MultiMethodAdministratorsOverview()));
        __builder.AddComponentParameter(7, "IsLoading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsLoading));
        // This pairs with the IsLoading value above as a two-way binding: when the layout raises
        // the change, the callback writes the new value into this page's IsLoading.
        __builder.AddComponentParameter(8, "IsLoadingChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => IsLoading = __value, IsLoading))));
        __builder.AddComponentParameter(9, "CancellationTokenSource", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Threading.CancellationTokenSource?>(CancellationTokenSource));
        // The token source is bound both ways in the same manner, so a source the layout replaces
        // is stored back on the page.
        __builder.AddComponentParameter(10, "CancellationTokenSourceChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<global::System.Threading.CancellationTokenSource?>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Threading.CancellationTokenSource?>((object)this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => CancellationTokenSource = __value, CancellationTokenSource))));
        // The body is a render fragment that the layout places inside its frame.
        __builder.AddAttribute(11, "ChildContent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<RenderFragment?>((RenderTreeBuilder builder) =>
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "d-flex flex-column gap-24px");

            {
                builder.OpenElement(14, "div");
                builder.OpenElement(15, "label");
                builder.AddContent(16, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
                builder.AddMarkupContent(17, "\r\n                ");
                builder.OpenElement(18, "input");
                builder.AddAttribute(19, "type", "text");
                builder.AddAttribute(20, "value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Username));
                builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsernameInput));
                builder.AddAttribute(22, "autocomplete", "off");
                // The error style appears only after validation has run, and then either for an
                // empty name or for any error message. For example, with WasFormValidated true, an
                // empty Username gives "error", while "bob" with no ErrorMessage gives "".
                builder.AddAttribute(23, "class", (string.IsNullOrEmpty(Username) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error" : "");
                builder.CloseElement();
                builder.CloseElement();

                // The dropdown is rendered only when the base has at least one suggestion; an
                // empty array renders nothing.
                if (Suggestions.Length != 0)
                {
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "dropdown-menu show d-block position-static w-100 mt-2");

                    foreach (var account in Suggestions)
                    {
                        builder.OpenElement(26, "button");
                        builder.AddAttribute(27, "type", "button");
                        builder.AddAttribute(28, "class", "dropdown-item");
                        // Each foreach iteration has its own account variable, so every button
                        // passes its own entry to PickAccount. The repeated sequence numbers per
                        // item are expected for loops.
                        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAccount(account)));
                        builder.OpenElement(30, "div");
                        builder.AddAttribute(31, "class", "d-flex flex-column gap-1");
                        builder.OpenElement(32, "span");
                        // The first line shows the display name and falls back to the username
                        // when Name is null; the second line always shows the username.
                        builder.AddContent(33, account.Name ?? account.Username);
                        builder.CloseElement();
                        builder.AddMarkupContent(34, "\r\n                                ");
                        builder.OpenElement(35, "span");
                        builder.AddAttribute(36, "class", "input-helper-text");
                        builder.AddContent(37, account.Username);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                // A null key hides the hint. When Translation is null, the content is null and the
                // paragraph renders empty.
                if (SearchHintKey != null)
                {
                    builder.OpenElement(38, "p");
                    builder.AddAttribute(39, "class", "input-helper-text");
                    builder.AddContent(40, Translation?.Mapper.GetValueOrDefault(SearchHintKey)!);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.AddMarkupContent(41, "\r\n        ");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn btn-green-fill btn-full-width");
            // Clicking this button calls AddAdmin directly; it is the only visible submit control,
            // because the layout's buttons are hidden.
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
            builder.AddContent(45, Translation?.Mapper.GetValueOrDefault("setup.addAdmin"));
            builder.CloseElement();

            // Both a null and an empty ErrorMessage suppress this paragraph, which matches the
            // error-style test on the input.
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(46, "p");
                builder.AddAttribute(47, "class", "input-error-message");
                builder.AddContent(48, ErrorMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
