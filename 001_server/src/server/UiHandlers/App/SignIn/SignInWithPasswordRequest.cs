/*
 * Signs a user in with an email and password when authentication runs in multi-method mode. It
 * checks that the password method is offered and derives an external key from the email. The
 * attempt limiter then verifies the password against a hash that a callback fetches from the user
 * cache, and the same callback captures the matching auth method. On success it builds an identity
 * from that method and signs in through the sign-in service. It then clears the attempt count and,
 * if the limiter asks for it, rehashes the stored password.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.UiHandlers.App.SignIn;

public class SignInWithPasswordRequestHandler : IRequestHandler<SignInWithPasswordRequest, SignInResponse>
{
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultiMethodSignInService _signInService;
    private readonly PasswordRehasher _passwordRehasher;
    private readonly PasswordSignInAttemptLimiter _attemptLimiter;
    private readonly UserCache _userCache;

    public SignInWithPasswordRequestHandler(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        PasswordSignInAttemptLimiter attemptLimiter,
        PasswordRehasher passwordRehasher,
        IMultiMethodSignInService signInService,
        UserCache userCache)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _attemptLimiter = attemptLimiter;
        _passwordRehasher = passwordRehasher;
        _signInService = signInService;
        _userCache = userCache;
    }

    public async Task<SignInResponse> Handle(SignInWithPasswordRequest request, CancellationToken cancellationToken)
    {
        _effectiveAuthenticationTypeReader.AssertMultiMethod(nameof(SignInWithPasswordRequest));

        // A disabled password method gives the generic Failed result, not InvalidCredentials.
        if (!_authMethodRegistry.IsOffered(PasswordAuthMethodProvider.MethodType, _appSettings.GetSnapshot()))
        {
            return new SignInResponse(SignInResultModel.Failed);
        }

        var externalKey = PasswordAuthMethodProvider.CreateExternalKey(request.Email);
        // A null key means no key could be formed from the email, and this is reported the same
        // way as a wrong password.
        if (externalKey is null)
        {
            return new SignInResponse(SignInResultModel.InvalidCredentials);
        }

        // The callback sets this, so the method found while fetching the hash is reused below
        // without a second cache lookup.
        Oblatix.CyveTor.Shared.Users.ServerUserAuthMethod? method = null;
        var attemptResult = _attemptLimiter.VerifyPassword(externalKey, request.Password, () =>
        {
            method = _userCache.GetMultiMethodUser(PasswordAuthMethodProvider.MethodType, externalKey)
                ?.AuthMethods?.FirstOrDefault(m => m.MethodType == PasswordAuthMethodProvider.MethodType);
            // The hash is null when the user or their password method is missing.
            return method?.PasswordHash;
        });

        // The attempt limit is checked before credentials, so a caller over the limit gets
        // TooManyAttempts even with a correct password.
        if (attemptResult == PasswordAttemptResult.TooManyAttempts)
        {
            return new SignInResponse(SignInResultModel.TooManyAttempts);
        }
        if (attemptResult == PasswordAttemptResult.InvalidCredentials)
        {
            return new SignInResponse(SignInResultModel.InvalidCredentials);
        }

        // Only verified results get here, so the callback must have set method; MustNotBeNull
        // guards that assumption. CanSupplyProfile is false because the password method holds no
        // profile data.
        var identity = new AuthMethodIdentity(
            PasswordAuthMethodProvider.MethodType,
            externalKey,
            method!.MustNotBeNull().Username,
            method.Email,
            method.Name,
            method.AccountType,
            CanSupplyProfile: false);

        var user = await _signInService.SignInAsync(identity, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            return new SignInResponse(SignInResultModel.Failed);
        }

        // The counter is cleared only after the sign-in service returns a user, so a failed
        // sign-in leaves earlier attempts counted.
        _attemptLimiter.Clear(externalKey);

        // Rehashing runs after a successful sign-in and needs both the old hash and the plain
        // password from the request.
        if (attemptResult == PasswordAttemptResult.VerifiedRehashNeeded)
        {
            await _passwordRehasher.RehashPasswordMethodAsync(
                    user,
                    externalKey,
                    method.PasswordHash.MustNotBeNull(),
                    request.Password.MustNotBeNull(),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return new SignInResponse(SignInResultModel.SignedIn);
    }
}
