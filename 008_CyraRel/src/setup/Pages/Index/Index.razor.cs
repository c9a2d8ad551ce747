/*
 * Admin-only root page that shows configuration summaries as tiles and runs a tile's action when
 * it is chosen. On initialization, if the setup database provider is initialized, it loads the
 * translation and asks each injected IConfigSummary for a view model, keeping the non-null ones in
 * order. Choosing a tile or its button runs that tile's action with the NavigationManager and then
 * rebuilds the whole list. IsLoading is raised around both loads so BuildRenderTree shows an
 * overlay, and failures are logged.
 */
using Oblatix.CyveTor.Server.Setup.Components;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;
using Oblatix.CyveTor.Server.Setup.Pages.ConfigPages;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.CyveTor.Server.Setup.Pages.Index;

[Authorize(Roles = "Admin")]
[Route("/")]
public class Index : ComponentBase
{
	/// <summary>
	/// Used by ExecuteActionAsync to build translated error messages; stays null if initialization
	/// returned early or failed before it was loaded.
	/// </summary>
	public Translation? Translation;
	/// <summary>
	/// Starts empty so BuildRenderTree can loop before anything is loaded; each load replaces the
	/// whole array rather than editing it.
	/// </summary>
	public ConfigSummaryViewModel[] ConfigSummaryViewModel = [];
	public bool IsLoading;

	[Inject]
	public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

	[Inject]
	public NavigationManager NavigationManager { get; set; } = null!;

	[Inject]
	public TranslationCache TranslationCache { get; set; } = null!;

	[Inject]
	public ILogger<Index> Logger { get; set; } = null!;

	[Inject]
	public IConfigSummary[] ConfigSummaries { get; set; } = null!;

	[Inject]
	public IJSRuntime JsRuntime { get; set; } = null!;

	protected override async Task OnInitializedAsync()
	{
		// Without an initialized database the page loads nothing and renders an empty grid with no
		// overlay.
		if (!SetupDatabaseServiceProvider.IsInitialized)
		{
			return;
		}

		IsLoading = true;

		await InvokeAsync(StateHasChanged);

		try
		{
			Translation = await TranslationCache.GetTranslationAsync(false, CancellationToken.None);

			List<ConfigSummaryViewModel> summaries = [];

			// Summaries are queried one at a time in injection order; a null view model is
			// dropped.
			foreach (IConfigSummary configSummary in ConfigSummaries)
			{
				ConfigSummaryViewModel? viewModel = await configSummary.GetViewModelAsync(CancellationToken.None);
				if (viewModel != null)
				{
					summaries.Add(viewModel);
				}
			}

			ConfigSummaryViewModel = [.. summaries];
		}
		catch (Exception e)
		{
			Logger.LogError(e, e.Message);
		}
		finally
		{
			// Runs even after a failure, so the overlay is always cleared; a failed load leaves
			// the previous array in place, which is empty on first load.
			await base.OnInitializedAsync();
			IsLoading = false;
			await InvokeAsync(StateHasChanged);
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Runs after every render, ignoring firstRender, so Icon elements added by later renders
		// are also handed to the createLucideIcons script.
		await JsRuntime.InvokeVoidAsync("createLucideIcons");
	}

	/// <summary>
	/// Shared click handler: runs the action on a thread-pool task, reloads every summary, and on
	/// any exception logs and navigates to the error page with the translated message and the index
	/// URL as the way back. No StateHasChanged is needed at the end, because the EventCallback that
	/// calls this re-renders the component once the task completes.
	/// </summary>
	private async Task ExecuteActionAsync(Action<NavigationManager> action)
	{
		IsLoading = true;

		await InvokeAsync(StateHasChanged);

		try
		{
			await Task.Run(() =>
			{
				action(NavigationManager);
			});

			List<ConfigSummaryViewModel> summaries = [];

			foreach (IConfigSummary configSummary in ConfigSummaries)
			{
				ConfigSummaryViewModel? viewModel = await configSummary.GetViewModelAsync(CancellationToken.None);
				if (viewModel != null)
				{
					summaries.Add(viewModel);
				}
			}

			ConfigSummaryViewModel = [.. summaries];
		}
		catch (Exception e)
		{
			Logger.LogError(e, e.Message);
			NavigationManager.NavigateTo(Urls.Error(ErrorMessageHelper.GetMessage(e, Translation), Urls.Index()));
		}

		IsLoading = false;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "loading-container");
		builder.AddAttribute(2, "style", "min-height: 500px;");
		if (IsLoading)
		{
			builder.AddMarkupContent(4, "<div class=\"is-loading\"></div>");
		}

		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "settings-grid");
		foreach (ConfigSummaryViewModel setting in ConfigSummaryViewModel)
		{
			builder.OpenElement(8, "div");
			// For example, a required tile without ButtonText gets setting-box, required-setting
			// and clickable-setting-box; a tile with ButtonText gets only setting-box.
			builder.AddAttribute(9, "class", "setting-box " + (setting.IsRequired ? "required-setting" : "") + " " + (setting.ButtonText == null ? "clickable-setting-box" : ""));
			// A tile with ButtonText ignores clicks on the box and acts only through its button; a
			// tile without one acts from anywhere on the box.
			builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => setting.ButtonText != null ? Task.CompletedTask : ExecuteActionAsync(setting.Action)));

			builder.OpenElement(12, "div");
			builder.AddAttribute(13, "class", "square-icon-shape");
			builder.OpenComponent<Icon>(15);
			// Required settings show a warning triangle instead of their own icon.
			builder.AddComponentParameter(16, "Name", setting.IsRequired ? "alert-triangle" : setting.IconName);
			builder.AddComponentParameter(17, "Size", 20);
			builder.CloseComponent();
			builder.CloseElement();

			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "class", "d-flex flex-column pt-12px gap-14px");

			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "setting-title-subtitle");
			builder.OpenElement(25, "span");
			builder.AddAttribute(26, "class", "setting-title");
			builder.AddContent(28, setting.Title);
			builder.CloseElement();
			builder.OpenElement(30, "span");
			builder.AddAttribute(31, "class", "setting-subtitle");
			builder.AddContent(33, setting.Value);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(35, "div");
			builder.AddAttribute(36, "class", "setting-content");
			builder.OpenElement(38, "p");
			// The description is inserted as markup, not escaped text.
			builder.AddContent(40, new MarkupString(setting.Description));
			builder.CloseElement();
			builder.CloseElement();

			if (setting.ButtonText != null)
			{
				builder.OpenElement(41, "button");
				builder.AddAttribute(42, "class", "btn " + (setting.IsRequired ? "btn-orange-border" : "btn-gray-border") + " mt-10px");
				builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteActionAsync(setting.Action)));
				builder.AddContent(45, setting.ButtonText);
				builder.CloseElement();
			}

			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
	}
}
