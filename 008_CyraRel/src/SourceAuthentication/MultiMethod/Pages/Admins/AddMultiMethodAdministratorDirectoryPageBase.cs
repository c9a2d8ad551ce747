/*
 * Serves as the base for add-administrator pages whose accounts are looked up in a directory
 * instead of being typed with a password. Each username keystroke starts a debounced search
 * through the AuthMethodRegistry provider for PageMethodType, which fills Suggestions and sets a
 * translation key in SearchHintKey. Choosing an account copies its username and empties the list.
 * After one failed search, searching stays off for the rest of the page's life.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

public abstract class AddMultiMethodAdministratorDirectoryPageBase : AddMultiMethodAdministratorPageBase, IDisposable
{
	private const string AccountNotFoundHintKey = "setup.directoryAccountNotFound";
	private const string DirectoryUnavailableHintKey = "setup.directoryUnavailable";

	/// <summary>
	/// Suggestions is never null; an empty array hides the dropdown.
	/// </summary>
	public DirectoryAccount[] Suggestions = [];
	public string? Username;
	public string? SearchHintKey;

	protected override string? FormUsername => Username;
	protected override string? FormPassword => null;

	private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(300);
	private CancellationTokenSource? _searchCts;
	/// <summary>
	/// This flag is set to false after the first unexpected search error and nothing sets it back.
	/// </summary>
	private bool _directorySearchAvailable = true;

	protected override bool IsFormValid() => !string.IsNullOrEmpty(Username);

	protected override void ClearForm()
	{
		Username = null;
		Suggestions = [];
		SearchHintKey = null;
	}

	protected async Task OnUsernameInput(ChangeEventArgs e)
	{
		Username = e.Value as string;
		ClearErrorMessage();

		// Cancel any search still in flight for a previous keystroke.
		_searchCts?.Cancel();

		var query = Username;
		if (!_directorySearchAvailable)
		{
			Suggestions = [];
			SearchHintKey = DirectoryUnavailableHintKey;
			return;
		}
		// A search needs at least two non-space characters. For example, "a " trims to length 1
		// and clears the suggestions.
		if (query is null || query.Trim().Length < 2)
		{
			Suggestions = [];
			SearchHintKey = null;
			return;
		}

		// Each keystroke gets its own token source, stored so the next keystroke, PickAccount or
		// Dispose can cancel it.
		var searchCts = new CancellationTokenSource();
		_searchCts = searchCts;

		try
		{
			// Another keystroke within 300 ms cancels this delay, and the resulting
			// OperationCanceledException is swallowed below.
			await Task.Delay(SearchDebounce, searchCts.Token);
			var provider = SetupDatabaseServiceProvider.GetRequiredService<AuthMethodRegistry>().GetDirectoryProvider(PageMethodType);
			var found = await provider.SearchAsync(query, searchCts.Token);
			if (searchCts.IsCancellationRequested)
			{
				// A newer keystroke already took over the dropdown.
				return;
			}
			Suggestions = found;
			SearchHintKey = found.Length == 0 ? AccountNotFoundHintKey : null;
			// The result is rendered right away instead of waiting for the event handler to
			// finish.
			await InvokeAsync(StateHasChanged);
		}
		catch (OperationCanceledException) when (searchCts.IsCancellationRequested)
		{
			// Superseded by a newer keystroke — expected.
		}
		catch (Exception ex)
		{
			Logger.LogWarning(ex, "Directory search for the '{MethodType}' sign-in method failed.", PageMethodType);
			_directorySearchAvailable = false;
			Suggestions = [];
			SearchHintKey = DirectoryUnavailableHintKey;
			await InvokeAsync(StateHasChanged);
		}
	}

	protected void PickAccount(DirectoryAccount account)
	{
		_searchCts?.Cancel();
		Username = account.Username;
		ClearErrorMessage();
		Suggestions = [];
		SearchHintKey = null;
	}

	/// <summary>
	/// Disposing cancels any pending search, so no results arrive after the page is gone.
	/// </summary>
	public void Dispose()
	{
		_searchCts?.Cancel();
	}
}
