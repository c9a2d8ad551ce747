/*
 * Provides the routed page for adding an administrator who signs in with an email address and a
 * password. The three inputs live in public fields. The base class reads the email and first
 * password through FormUsername and FormPassword, and it relies on IsFormValid and ClearForm from
 * this class. The markup wraps the form in SettingsLayout, and both the layout's OnOk action and
 * the page's own button call the base AddAdmin. Every input change also calls ClearErrorMessage,
 * so an earlier error stops showing once the user edits any field.
 */
using Oblatix.CyveTor.Server.Setup.Pages.Layouts;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

[Route("/addMultiMethodAdminCyveTor")]
public class AddMultiMethodAdministratorCyveTor : AddMultiMethodAdministratorPageBase
{
	/// <summary>
	/// The base class receives "password" as the sign-in method this page adds administrators for.
	/// </summary>
	protected override string PageMethodType => "password";

	/// <summary>
	/// These fields hold the raw input values. They are null until the user types and are set back
	/// to null by ClearForm.
	/// </summary>
	public string? Email;
	public string? Password;
	public string? ConfirmPassword;

	/// <summary>
	/// The email address is what the base class sees as the username. ConfirmPassword is never
	/// passed on; it only takes part in validation.
	/// </summary>
	protected override string? FormUsername => Email;
	protected override string? FormPassword => Password;

	/// <summary>
	/// The form is valid only when all three values are non-empty and the two passwords are exactly
	/// equal by ordinal comparison. For example, "abc" and "abc " fail, because nothing is trimmed.
	/// The email format is not checked here.
	/// </summary>
	protected override bool IsFormValid() =>
		!string.IsNullOrEmpty(Email) &&
		!string.IsNullOrEmpty(Password) &&
		!string.IsNullOrEmpty(ConfirmPassword) &&
		Password == ConfirmPassword;

	/// <summary>
	/// Resetting all three to null also clears the error styling, since every error class below
	/// needs a non-empty value or a failed validation.
	/// </summary>
	protected override void ClearForm()
	{
		Email = null;
		Password = null;
		ConfirmPassword = null;
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<SettingsLayout>(0);
		__builder.AddComponentParameter(1, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Translation?.Mapper.GetValueOrDefault("setup.adminTitle")));
		__builder.AddComponentParameter(2, "Description", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Translation?.Mapper.GetValueOrDefault("setup.cyraRelUsers")));
		__builder.AddComponentParameter(3, "ShowOkButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
		__builder.AddComponentParameter(4, "ShowNextButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
		__builder.AddComponentParameter(5, "OnOk", (object)new System.Func<System.Threading.Tasks.Task>(AddAdmin));
		__builder.AddComponentParameter(6, "BackUrl", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Urls.MultiMethodAdministratorsOverview()));
		// IsLoading is paired with IsLoadingChanged, so the layout can write a new loading state
		// back into the page field. This makes it a two-way binding.
		__builder.AddComponentParameter(7, "IsLoading", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(IsLoading));
		__builder.AddComponentParameter(8, "IsLoadingChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (bool a) => IsLoading = a, IsLoading))));
		// The CancellationTokenSource is bound two ways in the same manner, so the page and the
		// layout share one instance.
		__builder.AddComponentParameter(9, "CancellationTokenSource", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Threading.CancellationTokenSource>(CancellationTokenSource));
		__builder.AddComponentParameter(10, "CancellationTokenSourceChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Threading.CancellationTokenSource>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Threading.CancellationTokenSource>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (CancellationTokenSource a) => CancellationTokenSource = a, CancellationTokenSource))));
		__builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
		{
			__builder2.OpenElement(12, "div");
			__builder2.AddAttribute(13, "class", "d-flex flex-column gap-24px");
			__builder2.OpenElement(14, "label");
			__builder2.AddContent(15, Translation?.Mapper.GetValueOrDefault("emailAddress"));
			__builder2.AddMarkupContent(16, "\r\n            ");
			__builder2.OpenElement(17, "input");
			__builder2.AddAttribute(18, "type", "text");
			// Using "new-password" on the email field asks the browser not to autofill saved
			// credentials into this form.
			__builder2.AddAttribute(19, "autocomplete", "new-password");
			// The field is marked red only after WasFormValidated is set, so an empty email shows
			// no error before the first submit attempt. An ErrorMessage present at that point also
			// marks it.
			__builder2.AddAttribute(20, "class", (string.IsNullOrEmpty(Email) || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error" : "");
			__builder2.AddAttribute(21, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Email));
			// The binder fires on change (when the field loses focus), not on each keystroke. It
			// stores the value and then clears the error message.
			__builder2.AddAttribute(22, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(delegate (string i) { Email = i; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(() => this.ClearErrorMessage()); }, Email), Email));
			__builder2.SetUpdatesAttributeName("value");
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(23, "\r\n        ");
			__builder2.OpenElement(24, "label");
			__builder2.AddContent(25, Translation?.Mapper.GetValueOrDefault("password"));
			__builder2.AddMarkupContent(26, "\r\n            ");
			__builder2.OpenElement(27, "input");
			__builder2.AddAttribute(28, "type", "password");
			// The first password field uses the same condition as the confirm field, so a mismatch
			// marks both fields red. For example, Password "a" with an empty ConfirmPassword
			// highlights both after validation.
			__builder2.AddAttribute(29, "class", (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error password-input" : "password-input");
			__builder2.AddAttribute(30, "autocomplete", "new-password");
			__builder2.AddAttribute(31, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Password));
			__builder2.AddAttribute(32, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(delegate (string m) { Password = m; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(() => this.ClearErrorMessage()); }, Password), Password));
			__builder2.SetUpdatesAttributeName("value");
			__builder2.CloseElement();
			__builder2.CloseElement();
			__builder2.AddMarkupContent(33, "\r\n        ");
			__builder2.OpenElement(34, "label");
			__builder2.AddContent(35, Translation?.Mapper.GetValueOrDefault("setup.confirmPassword"));
			__builder2.AddMarkupContent(36, "\r\n            ");
			__builder2.OpenElement(37, "input");
			__builder2.AddAttribute(38, "type", "password");
			__builder2.AddAttribute(39, "class", (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword || !string.IsNullOrEmpty(ErrorMessage)) && WasFormValidated ? "error password-input" : "password-input");
			__builder2.AddAttribute(40, "autocomplete", "new-password");
			__builder2.AddAttribute(41, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(ConfirmPassword));
			__builder2.AddAttribute(42, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(delegate (string n) { ConfirmPassword = n; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(() => this.ClearErrorMessage()); }, ConfirmPassword), ConfirmPassword));
			__builder2.SetUpdatesAttributeName("value");
			__builder2.CloseElement();
			// The mismatch hint sits directly under the confirm input and appears only after
			// validation. Null and an empty string count as different here, so one field left null
			// and the other cleared to "" still shows the hint.
			if (Password != ConfirmPassword && WasFormValidated)
			{
				__builder2.OpenElement(43, "p");
				__builder2.AddAttribute(44, "class", "input-error-message");
				__builder2.AddContent(45, Translation?.Mapper.GetValueOrDefault("setup.passwordsMustMatch"));
				__builder2.CloseElement();
			}
			__builder2.CloseElement();
			// Errors set by the base class appear below the whole field group, separate from the
			// mismatch hint.
			if (!string.IsNullOrEmpty(ErrorMessage))
			{
				__builder2.OpenElement(46, "p");
				__builder2.AddAttribute(47, "class", "input-error-message");
				__builder2.AddContent(48, ErrorMessage);
				__builder2.CloseElement();
			}
			__builder2.OpenElement(49, "label");
			// The show-password checkbox is plain markup that calls the browser-side showPassword
			// function. The component keeps no state for it, so a re-render leaves its effect to
			// that script.
			__builder2.AddMarkupContent(50, "<input type=\"checkbox\" onclick=\"showPassword()\">\r\n            ");
			__builder2.AddContent(51, Translation?.Mapper.GetValueOrDefault("showPassword"));
			__builder2.CloseElement();
			__builder2.AddMarkupContent(52, "\r\n        ");
			__builder2.OpenElement(53, "button");
			__builder2.AddAttribute(54, "class", "btn btn-green-fill btn-full-width");
			// This button calls the same AddAdmin as the layout's OnOk parameter.
			__builder2.AddAttribute(55, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
			__builder2.AddContent(56, Translation?.Mapper.GetValueOrDefault("setup.addAdmin"));
			__builder2.CloseElement();
			__builder2.CloseElement();
		}
		));
		__builder.CloseComponent();
	}
}
