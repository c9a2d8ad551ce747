/*
 * Frame for setup settings pages: a title bar with back link and optional actions, an optional
 * description, the caller's ChildContent, and a footer with extra buttons and one primary button
 * that calls OnOk. IsLoading and CancellationTokenSource are two-way bindable; while loading, an
 * overlay covers the content and, when a token source is supplied, offers a cancel button.
 * Pressing Enter inside the frame also calls OnOk. Button labels come from the translation loaded
 * at initialization.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Setup.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Layouts;

public class SettingsLayout : ComponentBase
{
	private CancellationTokenSource _cancellationTokenSource;
	private bool _isLoading;

	public Translation? Translation;

	[Parameter]
	public RenderFragment ChildContent { get; set; } = null!;

	[Parameter]
	public RenderFragment? AdditionalFooterButtons { get; set; }

	[Parameter]
	public RenderFragment? TitleActions { get; set; }

	[Parameter]
	public bool TitleOnTop { get; set; } = false;

	/// <summary>
	/// The setter raises CancellationTokenSourceChanged only when the reference changes, so
	/// re-applying the same value does not notify the parent again; the callback's task is
	/// discarded, not awaited.
	/// </summary>
	[Parameter]
	public CancellationTokenSource CancellationTokenSource
	{
		get => _cancellationTokenSource;
		set
		{
			if (_cancellationTokenSource == value)
			{
				return;
			}
			_cancellationTokenSource = value;
			_ = CancellationTokenSourceChanged.InvokeAsync(value);
		}
	}

	[Parameter]
	public EventCallback<CancellationTokenSource> CancellationTokenSourceChanged { get; set; }

	[Parameter]
	public string? Title { get; set; }

	[Parameter]
	public string? Description { get; set; }

	[Parameter]
	public bool ShowOkButton { get; set; } = true;

	[Parameter]
	public bool ShowNextButton { get; set; } = true;

	[Parameter]
	public bool ShowFinishButton { get; set; } = false;

	[Parameter]
	public bool HideAllButtons { get; set; } = false;

	[Parameter]
	public bool OffsetAdditionalButtons { get; set; } = false;

	/// <summary>
	/// Same change-only notification as CancellationTokenSource; both the overlay and the Enter
	/// handler read this value.
	/// </summary>
	[Parameter]
	public bool IsLoading
	{
		get => _isLoading;
		set
		{
			if (_isLoading == value)
			{
				return;
			}
			_isLoading = value;
			_ = IsLoadingChanged.InvokeAsync(value);
		}
	}

	[Parameter]
	public EventCallback<bool> IsLoadingChanged { get; set; }

	/// <summary>
	/// Appended directly to NavigationManager.BaseUri, which ends in a slash, so it is a path
	/// relative to the app base.
	/// </summary>
	[Parameter]
	public string BackUrl { get; set; } = null!;

	/// <summary>
	/// Shared by the Enter handler and whichever footer button is shown; when null, neither does
	/// anything.
	/// </summary>
	[Parameter]
	public Func<Task> OnOk { get; set; } = null!;

	[Parameter]
	public bool AllowOnEnter { get; set; } = true;

	[Inject]
	public NavigationManager NavigationManager { get; set; } = null!;

	[Inject]
	public TranslationCache TranslationCache { get; set; } = null!;

	[Inject]
	public IJSRuntime JsRuntime { get; set; } = null!;

	protected override async Task OnInitializedAsync()
	{
		// Until this completes Translation is null, so the cancel and footer button labels render
		// empty.
		Translation = await TranslationCache.GetTranslationAsync(false, CancellationToken.None);

		await base.OnInitializedAsync();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Runs after every render, not just the first, so icons rendered later are also handed to
		// createLucideIcons.
		await JsRuntime.InvokeVoidAsync("createLucideIcons");
	}

	private async Task OnEnter(KeyboardEventArgs args)
	{
		// Code is lowercased and compared to enter, so the main Enter key matches but the numpad
		// key, which reports NumpadEnter, does not; nothing runs while loading.
		if (args.Code?.ToLower() == "enter" && AllowOnEnter && !IsLoading && OnOk != null)
		{
			await OnOk();
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "mx-auto px-2 content-container p-0");
		// keyup bubbles up from inputs inside the frame, so Enter in any child field reaches
		// OnEnter.
		builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEnter));

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "loading-container");
		builder.AddAttribute(6, "id", "loadingContainer");

		if (IsLoading)
		{
			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "is-loading");
			// The cancel button appears only when the parent bound a token source; clicking it
			// cancels that source directly.
			if (CancellationTokenSource != null)
			{
				builder.OpenElement(11, "button");
				builder.AddAttribute(12, "class", "btn btn-green-fill is-loading-cancel");
				builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancellationTokenSource.Cancel));
				builder.AddContent(15, Translation?.Mapper.GetValueOrDefault("cancel"));
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		builder.OpenElement(16, "div");
		builder.AddAttribute(17, "class", "setup-content " + (TitleOnTop ? "setup-content-title-on-top" : ""));

		builder.OpenElement(19, "div");
		builder.AddAttribute(20, "class", "setup-title");

		builder.OpenElement(22, "div");
		builder.AddAttribute(23, "class", "d-flex align-items-center gap-12px w-100");
		// HideAllButtons removes this back link and the primary footer button, but not
		// AdditionalFooterButtons.
		if (!HideAllButtons)
		{
			builder.OpenElement(25, "a");
			builder.AddAttribute(26, "class", "btn btn-gray-border-icon");
			builder.AddAttribute(27, "href", NavigationManager.BaseUri + BackUrl);
			builder.OpenComponent<Icon>(29);
			builder.AddComponentParameter(30, "Name", "arrow-left");
			builder.AddComponentParameter(31, "Color", "var(--gray-950)");
			builder.CloseComponent();
			builder.CloseElement();
		}
		if (!string.IsNullOrEmpty(Title))
		{
			builder.OpenElement(32, "span");
			builder.AddAttribute(33, "class", "title");
			builder.AddContent(35, Title);
			builder.CloseElement();
		}
		if (TitleActions != null)
		{
			builder.OpenElement(36, "div");
			builder.AddAttribute(37, "class", "ms-auto");
			builder.AddContent(39, TitleActions);
			builder.CloseElement();
		}
		builder.CloseElement();

		if (!string.IsNullOrEmpty(Description))
		{
			builder.OpenElement(40, "div");
			builder.AddAttribute(41, "class", "setup-description");
			// Description is inserted as markup, not escaped text.
			builder.AddContent(43, new MarkupString(Description));
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "settings-content");

		builder.OpenElement(48, "div");
		builder.AddContent(50, ChildContent);
		builder.CloseElement();

		builder.OpenElement(52, "div");
		// justify-content-between pushes the extra buttons and the primary button to opposite
		// ends.
		builder.AddAttribute(53, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex");
		if (AdditionalFooterButtons != null)
		{
			builder.OpenElement(55, "div");
			// With all buttons hidden the extra buttons take the full width.
			builder.AddAttribute(56, "class", HideAllButtons ? "w-100" : "");
			builder.AddContent(58, AdditionalFooterButtons);
			builder.CloseElement();
		}

		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "d-flex");
		if (!HideAllButtons)
		{
			// At most one primary button is shown, chosen in the order Ok, Finish, Next, and each
			// needs OnOk. ShowOkButton defaults to true, so a page must set it false to get Finish
			// or Next; ShowOkButton false with ShowFinishButton true gives a Finish button.
			if (ShowOkButton && OnOk != null)
			{
				builder.OpenElement(62, "button");
				builder.AddAttribute(63, "class", "btn btn-green-fill");
				builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
				builder.AddContent(66, Translation?.Mapper.GetValueOrDefault("ok"));
				builder.CloseElement();
			}
			else if (ShowFinishButton && OnOk != null)
			{
				builder.OpenElement(67, "button");
				builder.AddAttribute(68, "class", "btn btn-green-fill order-4");
				builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
				builder.AddContent(71, Translation?.Mapper.GetValueOrDefault("finish"));
				builder.CloseElement();
			}
			else if (ShowNextButton && OnOk != null)
			{
				builder.OpenElement(72, "button");
				builder.AddAttribute(73, "class", "btn btn-green-fill order-4");
				builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
				builder.AddContent(76, Translation?.Mapper.GetValueOrDefault("next"));
				builder.CloseElement();
			}
		}
		builder.CloseElement();

		// Closes, in order, the footer row, settings-content, setup-content, the loading container
		// and the outer div.
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}
}
