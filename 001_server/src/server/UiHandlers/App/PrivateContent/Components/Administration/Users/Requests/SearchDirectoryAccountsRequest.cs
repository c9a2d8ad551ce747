using System.Security;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Searches the directory configured for a sign-in method, so a user can be added from a directory
/// account instead of being typed in.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SearchDirectoryAccountsRequest(string MethodType, string Query) : IRequest<SearchDirectoryAccountsResponse>;

/// <summary>
/// Accounts found in a directory. <paramref name="Available"/> is <c>false</c> when the search failed; it stays
/// <c>true</c> with no accounts for a query that matched nothing.
/// </summary>
public record SearchDirectoryAccountsResponse(bool Available, DirectoryAccountModel[] Accounts);

/// <summary>
/// Lets user editors search a sign-in method's directory. A failed search is reported through
/// Available rather than thrown.
/// </summary>
public class SearchDirectoryAccountsRequestHandler : IRequestHandler<SearchDirectoryAccountsRequest, SearchDirectoryAccountsResponse>
{
	private readonly AuthMethodRegistry _authMethodRegistry;
	private readonly IUserService _userService;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly ILogger<SearchDirectoryAccountsRequestHandler> _logger;

	public SearchDirectoryAccountsRequestHandler(AuthMethodRegistry authMethodRegistry, IUserService userService, IAuthorizationTokenAccessor authorizationTokenAccessor, ILogger<SearchDirectoryAccountsRequestHandler> logger)
	{
		_authMethodRegistry = authMethodRegistry;
		_userService = userService;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_logger = logger;
	}

	public async Task<SearchDirectoryAccountsResponse> Handle(SearchDirectoryAccountsRequest request, CancellationToken cancellationToken)
	{
		if (!_userService.CanEditUsers)
			throw new SecurityException("User is not authorized to edit users.");

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

		// The provider lookup sits outside the try, so a failure here reaches the caller instead
		// of becoming Available = false.
		var provider = _authMethodRegistry.GetDirectoryProvider(request.MethodType);
		// Cancellation is rethrown. Any other failure is logged and returned as Available = false
		// with no accounts, which the UI can tell apart from a search that matched nothing.
		try
		{
			var accounts = await provider.SearchAsync(request.Query, cancellationToken).ConfigureAwait(false);
			return new SearchDirectoryAccountsResponse(true, accounts.Select(DirectoryAccountModel.Create).ToArray());
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "Directory search for the '{MethodType}' sign-in method failed.", request.MethodType);
			return new SearchDirectoryAccountsResponse(false, []);
		}
	}
}
