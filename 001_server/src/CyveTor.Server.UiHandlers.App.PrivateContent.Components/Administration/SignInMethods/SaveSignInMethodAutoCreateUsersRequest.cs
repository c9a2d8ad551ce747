/*
 * Turns automatic user creation on or off for one sign-in method. The handler asserts the
 * authentication-configuration permission, opens either the plain or the global-scope updater
 * depending on multitenancy, resolves the method through the registry, rejects methods not backed
 * by a directory, then writes the flag and commits. Any failure after the updater is opened still
 * reaches the finally block that disposes it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods
{
    [UiRequest(UiRequestAccess.Administration)]
    public record SaveSignInMethodAutoCreateUsersRequest(
        string MethodType,
        bool AutoCreateUsers)
        : IRequest<Unit>;

    public class SaveSignInMethodAutoCreateUsersRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
        : IRequestHandler<SaveSignInMethodAutoCreateUsersRequest, Unit>
    {
        public async Task<Unit> Handle(SaveSignInMethodAutoCreateUsersRequest request, CancellationToken cancellationToken)
        {
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.ConfigureAuthentication);

            var updater = multitenancySettings.Enabled
                ? await appSettings.GetUpdaterAsync(cancellationToken)
                : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
            try
            {
                // An unknown method type raises InvalidOperationException, not the validation
                // exception used for the directory check below.
                var provider = authMethodRegistry.FindProvider(request.MethodType)
                    ?? throw new InvalidOperationException($"Unknown sign-in method '{request.MethodType}'.");

                if (!provider.IsDirectoryBacked)
                    throw new ArgumentValidationException("Password users cannot be created automatically.");

                // The flag is keyed by the provider's own MethodType, so the stored key comes from
                // the registry rather than the request string.
                updater.SetAuthMethodAutoCreateUsers(provider.MethodType, request.AutoCreateUsers);
                await updater.CommitAsync(cancellationToken);

                return Unit.Value;
            }
            finally
            {
                (updater as IDisposable)?.Dispose();
            }
        }
    }
}
