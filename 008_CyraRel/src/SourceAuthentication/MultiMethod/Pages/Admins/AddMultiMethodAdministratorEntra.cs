/*
 * Provides the routed page for adding an administrator for the "entra" sign-in method, using the
 * directory search from its base class. The username input forwards every keystroke to
 * OnUsernameInput. When results exist, a dropdown of buttons appears, and each one calls
 * PickAccount. A hint paragraph, the add button and any error message follow. Validation, search
 * and submission all happen in the base classes; this class only supplies the method type and the
 * markup.
 */
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/addMultiMethodAdminEntra")]
public class AddMultiMethodAdministratorEntra : AddMultiMethodAdministratorDirectoryPageBase
{
	/// <summary>
	/// The base class uses this value to ask the registry for the matching directory provider.
	/// </summary>
	protected override string PageMethodType => "entra";

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<SettingsLayout>(0);
		__builder.AddComponentParameter(1, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Translation?.Mapper.GetValueOrDefault("setup.adminTitle")));
		__builder.AddComponentParameter(2, "Description", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Translation?.Mapper.GetValueOrDefault("setup.signInMethodEntra")));
		__builder.AddComponentParameter(3, "ShowOkButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
		__builder.AddComponentParameter(4, "ShowNextButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
		__builder.AddComponentParameter(5, "OnOk", (object)new System.Func<System.Threading.Tasks.Task>(AddAdmin));
		__builder.AddComponentParameter(6, "BackUrl", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Urls.MultiMethodAdministratorsOverview()));
		__builder.AddComponentParameter(7, "IsLoading", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsLoading));
		__builder.AddComponentParameter(8, "IsLoadingChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (bool a) => IsLoading = a, IsLoading))));
		__builder.AddComponentParameter(9, "CancellationTokenSource", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Threading.CancellationTokenSource>(CancellationTokenSource));
		__builder.AddComponentParameter(10, "CancellationTokenSourceChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Threading.CancellationTokenSource>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Threading.CancellationTokenSource>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (CancellationTokenSource a) => CancellationTokenSource = a, CancellationTokenSource))));
		__builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
		{
			__builder2.OpenElement(12, "div");
			__builder2.AddAttribute(13, "class", "d-flex flex-column gap-24px");
			__builder2.OpenElement(14, "div");
			__builder2.OpenElement(15, "label");
			__builder2.AddContent(16, Translation?.Mapper.GetValueOrDefault("administration.users.entraAccount"));
			__builder2.AddMarkupContent(17, "\r\n                ");
			__builder2.OpenElement(18, "input");
			__builder2.AddAttribute(19, "type", "text");
			// The value is written one way only. Username changes through OnUsernameInput and
			// PickAccount, and the next render shows the new text, including a picked account's
			// username.
			__builder2.AddAttribute(20, "value", Username);
			// Unlike the password page, which updates on change, this input fires on every
			// keystroke, which is what feeds the debounced search.
			__builder2.AddAttribute(21, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChangeEventArgs>(this, OnUsernameInput));
			// Turning autocomplete off keeps the browser's own suggestions from appearing
			// alongside the directory dropdown.
			__builder2.AddAttribute(22, "autocomplete", "off");
			// The error class appears only after validation, for an empty username or an existing
			// error message.
			__builder2.AddAttribute(23, "class", (string.IsNullOrEmpty(Username) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error" : "");
			__builder2.CloseElement();
			__builder2.CloseElement();
			// The dropdown exists only while the search returned at least one account.
			if (Suggestions.Length > 0)
			{
				__builder2.OpenElement(24, "div");
				__builder2.AddAttribute(25, "class", "dropdown-menu show d-block position-static w-100 mt-2");
				foreach (var account in Suggestions)
				{
					__builder2.OpenElement(26, "button");
					__builder2.AddAttribute(27, "type", "button");
					__builder2.AddAttribute(28, "class", "dropdown-item");
					// Each iteration of foreach has its own account variable, so every button
					// picks the account it shows.
					__builder2.AddAttribute(29, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => this.PickAccount(account)));
					__builder2.OpenElement(30, "div");
					__builder2.AddAttribute(31, "class", "d-flex flex-column gap-1");
					__builder2.OpenElement(32, "span");
					// The display name falls back to the username when Name is null, so a row
					// never shows blank.
					__builder2.AddContent(33, account.Name ?? account.Username);
					__builder2.CloseElement();
					__builder2.AddMarkupContent(34, "\r\n                                ");
					__builder2.OpenElement(35, "span");
					__builder2.AddAttribute(36, "class", "input-helper-text");
					__builder2.AddContent(37, account.Username);
					__builder2.CloseElement();
					__builder2.CloseElement();
					__builder2.CloseElement();
				}
				__builder2.CloseElement();
			}
			// SearchHintKey holds a translation key, not text. It is resolved here to the
			// not-found or unavailable message.
			if (SearchHintKey is not null)
			{
				__builder2.OpenElement(38, "p");
				__builder2.AddAttribute(39, "class", "input-helper-text");
				__builder2.AddContent(40, Translation?.Mapper.GetValueOrDefault(SearchHintKey));
				__builder2.CloseElement();
			}
			__builder2.CloseElement();
			__builder2.AddMarkupContent(41, "\r\n        ");
			__builder2.OpenElement(42, "button");
			__builder2.AddAttribute(43, "class", "btn btn-green-fill btn-full-width");
			__builder2.AddAttribute(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
			__builder2.AddContent(45, Translation?.Mapper.GetValueOrDefault("setup.addAdmin"));
			__builder2.CloseElement();
			// On this page the error message sits below the add button.
			if (!string.IsNullOrEmpty(ErrorMessage))
			{
				__builder2.OpenElement(46, "p");
				__builder2.AddAttribute(47, "class", "input-error-message");
				__builder2.AddContent(48, ErrorMessage);
				__builder2.CloseElement();
			}
			__builder2.CloseElement();
		}
		));
		__builder.CloseComponent();
	}
}
