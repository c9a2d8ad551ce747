/*
 * Enables or disables one sign-in method after checking that the change leaves sign-in possible.
 * The handler asserts the authentication-configuration permission, opens an updater, resolves the
 * provider, and reads the supported methods through that updater. Enabling needs a supported,
 * configured method; disabling must leave some other offered method and must not touch a method
 * the current user signed in with. Only when every check passes is the flag written and committed.
 */
using System;
using System.Linq;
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
    public record SaveSignInMethodEnabledRequest(
        string MethodType,
        bool Enabled)
        : IRequest<Unit>;

    public class SaveSignInMethodEnabledRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor)
        : IRequestHandler<SaveSignInMethodEnabledRequest, Unit>
    {
        public async Task<Unit> Handle(SaveSignInMethodEnabledRequest request, CancellationToken cancellationToken)
        {
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.ConfigureAuthentication);

            var updater = multitenancySettings.Enabled
                ? await appSettings.GetUpdaterAsync(cancellationToken)
                : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
            try
            {
                var provider = authMethodRegistry.FindProvider(request.MethodType)
                    ?? throw new InvalidOperationException($"Unknown sign-in method '{request.MethodType}'.");
                var supportedMethods = authMethodRegistry.GetSupportedMethods(updater);
                // method is null when this host cannot serve the provider's type; for a disable
                // request that skips the last-method check.
                var method = supportedMethods.FirstOrDefault(m => m.Type == provider.MethodType);

                if (request.Enabled)
                {
                    if (method is null)
                        throw new ArgumentValidationException($"This host cannot serve the '{provider.MethodType}' sign-in method.");

                    if (!method.IsConfigured)
                        throw new ArgumentValidationException($"The '{provider.MethodType}' sign-in method must be configured before it can be enabled.");
                }

                // Example: if A is offered and B is supported but not offered, disabling A throws;
                // once B is offered too, disabling A passes this check.
                if (!request.Enabled &&
                    method is not null &&
                    method.IsOffered &&
                    !supportedMethods.Any(m => m.Type != method.Type && m.IsOffered))
                {
                    throw new ArgumentValidationException("The last enabled sign-in method cannot be disabled.");
                }

                // Checked on every disable request, even for a method this host does not list as
                // supported.
                if (!request.Enabled &&
                    userAccessor.GetSignedInAuthMethodTypes().Contains(provider.MethodType))
                {
                    throw new ArgumentValidationException("The sign-in method you are signed in with cannot be disabled.");
                }

                // The provider's MethodType is used as the key, not the raw request string.
                updater.SetAuthMethodEnabled(provider.MethodType, request.Enabled);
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
