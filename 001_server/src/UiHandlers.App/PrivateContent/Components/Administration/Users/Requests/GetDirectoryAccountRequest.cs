/*
 * Looks up an external directory account so that a new account can be filled in from it. After the
 * usual authorization checks, it rejects a blank identifier. It then gets the directory provider
 * for the requested method type and resolves the identifier through DirectoryAccountResolution.
 * The outcome is returned as an optional account model together with a translated error text. A
 * lookup that finds nothing therefore comes back as data rather than as an exception.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Resolves an account of the given directory method by its identifier, to populate a new account with the
/// external identity. A failed resolution is not an error of the request, it is reported by the error text.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record GetDirectoryAccountRequest(string MethodType, string Identifier) : IRequest<GetDirectoryAccountResponse>;

public record GetDirectoryAccountResponse(DirectoryAccountModel Account, string ErrorText);

public class GetDirectoryAccountRequestHandler : IRequestHandler<GetDirectoryAccountRequest, GetDirectoryAccountResponse>
{
  private readonly AuthMethodRegistry _authMethodRegistry;
  private readonly IUserService _userService;
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
  private readonly ILogger<GetDirectoryAccountRequestHandler> _logger;
  private readonly TranslationCache _translationCache;

  public GetDirectoryAccountRequestHandler(AuthMethodRegistry authMethodRegistry, IUserService userService,
    IAuthorizationTokenAccessor authorizationTokenAccessor, ILogger<GetDirectoryAccountRequestHandler> logger,
    TranslationCache translationCache)
  {
    _authMethodRegistry = authMethodRegistry;
    _userService = userService;
    _authorizationTokenAccessor = authorizationTokenAccessor;
    _logger = logger;
    _translationCache = translationCache;
  }

  public async Task<GetDirectoryAccountResponse> Handle(GetDirectoryAccountRequest request, CancellationToken cancellationToken)
  {
    if (!_userService.CanEditUsers)
      throw new SecurityException("User is not authorized to edit users.");
    _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CoreUiRead);

    // Whitespace-only identifiers such as "  " are rejected as well as null. They still raise
    // ArgumentNullException, with the parameter name "Identifier".
    if (string.IsNullOrWhiteSpace(request.Identifier))
      throw new ArgumentNullException(nameof(request.Identifier));

    // MethodType is not checked here. Whatever the registry does with an unknown type decides the
    // outcome.
    var provider = _authMethodRegistry.GetDirectoryProvider(request.MethodType);
    // Logging of resolution problems goes through this handler's logger.
    var resolution = await DirectoryAccountResolution.ResolveAsync(provider, request.Identifier, _logger, cancellationToken).ConfigureAwait(false);
    var errorTexts = await DirectoryErrorTexts.LoadAsync(_translationCache, cancellationToken).ConfigureAwait(false);
    // A null resolved account maps to a null Account in the response. The error text is always
    // computed from the method type and resolution.Error, including when an account was found. The
    // translated texts are loaded after resolution, on every call.
    return new GetDirectoryAccountResponse(resolution.Account == null ? null : DirectoryAccountModel.Create(resolution.Account),
      errorTexts.CannotBeAddedText(request.MethodType, resolution.Error));
  }
}
