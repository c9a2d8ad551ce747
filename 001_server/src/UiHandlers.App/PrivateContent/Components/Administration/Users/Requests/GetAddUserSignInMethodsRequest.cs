/*
 * Answers the add-user screen's question of which sign in method types to show. It also reports
 * whether the new sign in system is active. The handler first runs two authorization checks, then
 * reads the effective authentication type and asks the method registry which methods are offered
 * under the current app settings. No awaiting is needed, so the response is wrapped in a completed
 * task.
 */
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Returns the sign in method types offered for a new account and whether the effective authentication type is
/// MultiMethod (the new sign in system).
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record GetAddUserSignInMethodsRequest : IRequest<GetAddUserSignInMethodsResponse>;

public record GetAddUserSignInMethodsResponse
  (bool NewSignInSystemEnabled, string[] MethodTypes);

public class GetAddUserSignInMethodsRequestHandler : IRequestHandler<GetAddUserSignInMethodsRequest, GetAddUserSignInMethodsResponse>
{
  private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
  private readonly GlobalAppSettings _appSettings;
  private readonly AuthMethodRegistry _authMethodRegistry;
  private readonly IUserService _userService;
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

  public GetAddUserSignInMethodsRequestHandler(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, GlobalAppSettings appSettings,
    AuthMethodRegistry authMethodRegistry, IUserService userService, IAuthorizationTokenAccessor authorizationTokenAccessor)
  {
    _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
    _appSettings = appSettings;
    _authMethodRegistry = authMethodRegistry;
    _userService = userService;
    _authorizationTokenAccessor = authorizationTokenAccessor;
  }

  public Task<GetAddUserSignInMethodsResponse> Handle(GetAddUserSignInMethodsRequest request, CancellationToken cancellationToken)
  {
    // Two gates run before any data is read. The user service must allow editing users, or a
    // SecurityException is thrown. The token must also be authorized for the core UI read
    // operation.
    if (!_userService.CanEditUsers)
      throw new SecurityException("User is not authorized to edit users.");
    _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CoreUiRead);

    // This is an exact, case-sensitive string comparison. Any other value, including "multimethod"
    // in lower case or null, reports the new system as disabled.
    var newSignInSystemEnabled = _effectiveAuthenticationTypeReader.Value == "MultiMethod";
    // The offered methods depend on a settings snapshot taken on each call. Only each method's
    // Type string reaches the UI, in the order GetOfferedMethods yields them. If no method is
    // offered, the array is empty.
    var methodTypes = _authMethodRegistry.GetOfferedMethods(_appSettings.GetSnapshot()).Select(m => m.Type).ToArray();
    return Task.FromResult(new GetAddUserSignInMethodsResponse(newSignInSystemEnabled, methodTypes));
  }
}
