/*
 * Entra variant of the directory-based add-administrator page. It supplies "entra" as the method
 * type, which the base class uses to pick the directory provider for its debounced user search,
 * and builds the page markup by hand. SettingsLayout's OK and Next buttons are hidden, so the
 * in-form button calling AddAdmin is how the form is submitted. The loading flag and cancellation
 * source are two-way bound to the layout. Typing goes to OnUsernameInput and a clicked suggestion
 * goes to PickAccount; both update the suggestion list and hint shown under the input.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

/// <summary>
/// Setup page ("/addMultiMethodAdminEntra"): makes an existing Microsoft Entra user a MultiMethod
/// administrator. The typed text is checked live against the Entra users of the configured connection.
/// </summary>
[Route("/addMultiMethodAdminEntra")]
public class AddMultiMethodAdministratorEntra : AddMultiMethodAdministratorDirectoryPageBase
{
    /// <summary>
    /// Key handed to AuthMethodRegistry.GetDirectoryProvider in the base search, so it must match
    /// the registered Entra provider's method type.
    /// </summary>
    protected override string? PageMethodType => "entra";

    /// <summary>
    /// Returns null until translations are loaded, so texts render empty rather than failing.
    /// </summary>
    private string? Translate(string key) => Translation?.Mapper.GetValueOrDefault(key);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddComponentParameter(1, "Title", Translate("setup.adminTitle"));
        builder.AddComponentParameter(2, "Description", Translate("setup.signInMethodEntra"));
        // With the layout's buttons hidden, the add button in BuildAccountForm is the submit
        // control.
        builder.AddComponentParameter(3, "ShowOkButton", false);
        builder.AddComponentParameter(4, "ShowNextButton", false);
        builder.AddComponentParameter(5, "OnOk", (Func<Task>)AddAdmin);
        builder.AddComponentParameter(6, "BackUrl", Urls.MultiMethodAdministratorsOverview("", null));
        builder.AddComponentParameter(7, "IsLoading", IsLoading);
        // Lets the layout write IsLoading back so both sides agree on the loading state.
        builder.AddComponentParameter(
            8,
            "IsLoadingChanged",
            EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddComponentParameter(9, "CancellationTokenSource", CancellationTokenSource);
        builder.AddComponentParameter(
            10,
            "CancellationTokenSourceChanged",
            EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)BuildAccountForm);
        builder.CloseComponent();
    }

    // Account input with directory suggestions and hint, the add button and any error.
    private void BuildAccountForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex flex-column gap-24px");

        builder.OpenElement(14, "div");
        builder.OpenElement(15, "label");
        builder.AddContent(16, Translate("administration.users.entraAccount"));
        builder.AddMarkupContent(17, "\r\n                ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "text");
        builder.AddAttribute(20, "value", Username);
        // "oninput" fires on every keystroke, unlike "onchange". Each event cancels the previous
        // search, and the base class waits 300 ms before querying the directory.
        builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsernameInput));
        builder.AddAttribute(22, "autocomplete", "off");
        // The red outline appears only after a submit attempt. For example, an empty Username with
        // WasFormValidated true gives "error". A filled Username with no ErrorMessage gives ""
        // even after validation.
        bool showError = (string.IsNullOrEmpty(Username) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated;
        builder.AddAttribute(23, "class", showError ? "error" : "");
        builder.CloseElement();
        builder.CloseElement();

        // Suggestions are emptied by PickAccount, ClearForm, short input and failed searches, so
        // the dropdown only shows fresh results.
        if(Suggestions.Length != 0)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "dropdown-menu show d-block position-static w-100 mt-2");

            // Every item reuses sequence numbers 26–37 without keys, so Blazor matches buttons by
            // position between renders.
            foreach(DirectoryAccount account in Suggestions)
            {
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "type", "button");
                builder.AddAttribute(28, "class", "dropdown-item");
                // Each lambda captures its own loop variable, so a click picks the account shown
                // on that button.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAccount(account)));
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "d-flex flex-column gap-1");
                builder.OpenElement(32, "span");
                // Shows the display name when the directory returned one, otherwise the username;
                // the username always appears on the second line.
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

        // The hint is a translation key set by the base class, either "account not found" for
        // empty results or "directory unavailable" after a failed search.
        if(SearchHintKey != null)
        {
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "input-helper-text");
            builder.AddContent(40, Translate(SearchHintKey));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n        ");

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "btn btn-green-fill btn-full-width");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
        builder.AddContent(45, Translate("setup.addAdmin"));
        builder.CloseElement();

        // ErrorMessage comes from the base class's add logic and is cleared by ClearErrorMessage
        // on each input or pick.
        if(!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "input-error-message");
            builder.AddContent(48, ErrorMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
