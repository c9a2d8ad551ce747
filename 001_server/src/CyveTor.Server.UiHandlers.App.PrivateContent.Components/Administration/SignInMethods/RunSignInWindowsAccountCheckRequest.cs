/*
 * Runs the Windows account check for an administrator and returns its result. After asserting the
 * caller may configure authentication, the handler calls the check service only when it reports
 * itself available, and maps the outcome into the response through From.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods
{
    public class RunSignInMethodsWindowsAccountCheckRequestHandler(
        SwitchWindowsAccountCheckService checkService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
        : IRequestHandler<RunSignInMethodsWindowsAccountCheckRequest, SignInMethodsWindowsAccountCheckResponse>
    {
        public async Task<SignInMethodsWindowsAccountCheckResponse> Handle(
            RunSignInMethodsWindowsAccountCheckRequest request,
            CancellationToken cancellationToken)
        {
            authorizationTokenAccessor.Token.AssertAuthorized(Operation.ConfigureAuthentication);

            // When the service is unavailable the caller gets a validation error rather than an
            // empty result.
            var check = checkService.IsAvailable
                ? await checkService.CheckAsync(cancellationToken)
                : throw new ArgumentValidationException("This server has no Windows account check.");

            return SignInMethodsWindowsAccountCheckResponse.From(check);
        }
    }
}
