using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.MultiMethodAdministrators;

/// <summary>
/// Base of the directory-based "add MultiMethod administrator" pages: an autocomplete of the directory's users.
/// Picking a suggestion sets the username; if a search fails, the directory is no longer offered for the rest
/// of this visit (_directorySearchAvailable).
/// </summary>
public abstract class AddMultiMethodAdministratorDirectoryPageBase
    : AddMultiMethodAdministratorPageBase, IDisposable
{
    private const string AccountNotFoundHintKey = "setup.directoryAccountNotFound";
    private const string DirectoryUnavailableHintKey = "setup.directoryUnavailable";
    /// <summary>
    /// Each keystroke cancels the previous delay, so a search only starts after 300 ms without
    /// typing.
    /// </summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(300);

    private CancellationTokenSource? _searchCts;

    // Stops offering the directory for the rest of this page visit after it stops working.
    private bool _directorySearchAvailable = true;

    public DirectoryAccount[] Suggestions = Array.Empty<DirectoryAccount>();

    public string? Username;

    public string? SearchHintKey;

    protected override string? FormUsername => Username;
    /// <summary>
    /// Directory accounts are added by username only, so the form carries no password.
    /// </summary>
    protected override string? FormPassword => null;

    protected override bool IsFormValid() => !string.IsNullOrEmpty(Username);

    protected override void ClearForm()
    {
        Username = null;
        Suggestions = Array.Empty<DirectoryAccount>();
        SearchHintKey = null;
    }

    // Looks up matching accounts as the admin types; too-short or empty input just clears the suggestions.
    protected async Task OnUsernameInput(ChangeEventArgs e)
    {
        Username = e.Value as string;
        ClearErrorMessage();

        // Cancels before any early return, so a result still in flight cannot fill the suggestions
        // after they were cleared.
        _searchCts?.Cancel();
        // Holds this keystroke's text, because Username can change during the awaits below.
        var query = Username;

        if(!_directorySearchAvailable)
        {
            Suggestions = Array.Empty<DirectoryAccount>();
            SearchHintKey = DirectoryUnavailableHintKey;
            return;
        }

        // Fewer than two non-space characters, for example " a ", clears the suggestions without
        // searching.
        if(query == null || query.Trim().Length < 2)
        {
            Suggestions = Array.Empty<DirectoryAccount>();
            SearchHintKey = null;
            return;
        }

        // The local keeps this keystroke's token for the checks below even after _searchCts is
        // replaced by a newer keystroke.
        var searchCts = new CancellationTokenSource();
        _searchCts = searchCts;

        try
        {
            await Task.Delay(SearchDebounce, searchCts.Token);

            DirectoryAccount[] results = await SetupDatabaseServiceProvider
                .GetRequiredService<AuthMethodRegistry>()
                .GetDirectoryProvider(PageMethodType!)
                .SearchAsync(query, searchCts.Token);

            // Drops a result that was superseded while the provider was running but completed
            // anyway.
            if(searchCts.IsCancellationRequested)
            {
                return;
            }

            Suggestions = results;
            SearchHintKey = results.Length == 0 ? AccountNotFoundHintKey : null;

            await InvokeAsync(StateHasChanged);
        }
        catch(OperationCanceledException) when(searchCts.IsCancellationRequested)
        {
            // Superseded by a newer keystroke: drop this result silently.
        }
        catch(Exception ex)
        {
            Logger.LogWarning(ex, "Directory search for the '{MethodType}' sign-in method failed.", PageMethodType);

            // After one failure, later keystrokes return early with the unavailable hint instead
            // of searching again.
            _directorySearchAvailable = false;
            Suggestions = Array.Empty<DirectoryAccount>();
            SearchHintKey = DirectoryUnavailableHintKey;

            await InvokeAsync(StateHasChanged);
        }
    }

    protected void PickAccount(DirectoryAccount account)
    {
        // Cancels the pending search so a late result cannot bring back the suggestions for the
        // picked account.
        _searchCts?.Cancel();
        Username = account.Username;
        ClearErrorMessage();
        Suggestions = Array.Empty<DirectoryAccount>();
        SearchHintKey = null;
    }

    /// <summary>
    /// Cancels any pending search so it does not update the page after it is gone.
    /// </summary>
    public void Dispose() => _searchCts?.Cancel();
}
