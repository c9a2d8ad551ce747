/*
 * Works only in MultiMethod mode and returns Unit in every case, so the caller never learns
 * whether an account matched the address. The e-mail becomes a password external key. This key is
 * looked up in the user cache, and the user is then reloaded from the database. The password
 * method is checked for eligibility, and a new secret is generated. Only the encrypted secret and
 * its issue time are saved on the method. The plain secret goes out by mail after the save.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Mailing.UserAccountMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

/// <summary>
/// Sends a mail with instructions to reset forgotten password of the account matching the e-mail.
/// </summary>
public class RequestPasswordResetRequestHandler : IRequestHandler<RequestPasswordResetRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly System.TimeProvider _timeProvider;
    private readonly TokenGenerator _tokenGenerator;
    private readonly UserAccountMail _userAccountMail;
    private readonly UserCache _userCache;
    private readonly IUserDatabase _userDatabase;

    public RequestPasswordResetRequestHandler(GlobalAppSettings appSettings,
                                              AuthMethodRegistry authMethodRegistry,
                                              IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
                                              System.TimeProvider timeProvider,
                                              TokenGenerator tokenGenerator,
                                              UserAccountMail userAccountMail,
                                              UserCache userCache,
                                              IUserDatabase userDatabase)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _timeProvider = timeProvider;
        _tokenGenerator = tokenGenerator;
        _userAccountMail = userAccountMail;
        _userCache = userCache;
        _userDatabase = userDatabase;
    }

    public async Task<Unit> Handle(RequestPasswordResetRequest request, CancellationToken cancellationToken)
    {
        // The mode assertion runs before any setting, cache or database access.
        _effectiveAuthenticationTypeReader.AssertMultiMethod(nameof(RequestPasswordResetRequest));

        var settings = _appSettings.GetSnapshot();
        // If password sign-in is not offered or mailing is off, the request ends silently with no
        // mail.
        if (!_authMethodRegistry.IsOffered(PasswordAuthMethodProvider.MethodType, settings) ||
            !settings.GetMailingEnabled())
        {
            return Unit.Value;
        }

        // The key builder may return null for an address it cannot use; that is treated the same
        // as an unknown address.
        var externalKey = PasswordAuthMethodProvider.CreateExternalKey(request.Email);
        // The cache supplies only the owning user's id; the full record comes from the database
        // below.
        var boundMethod = externalKey == null ? null : _userCache.GetMultiMethodUser(PasswordAuthMethodProvider.MethodType, externalKey);
        if (boundMethod == null)
        {
            return Unit.Value;
        }

        var user = await _userDatabase.GetUserAsync(boundMethod.UserId, cancellationToken).ConfigureAwait(false);
        // A null user makes UserType null, which fails the comparison before Deleted is read, so
        // missing, non-MultiMethod and deleted users all return quietly.
        if (user?.UserType != ServerAuthenticationType.MultiMethod || user.Deleted)
        {
            return Unit.Value;
        }

        // The method must match both the password type and this exact external key; a method still
        // pending activation gets no reset mail.
        var passwordMethod = user.AuthMethods?.SingleOrDefault(m => m.MethodType == PasswordAuthMethodProvider.MethodType && m.ExternalKey == externalKey);
        if (passwordMethod == null || PasswordLinkRules.IsPendingActivation(passwordMethod))
        {
            return Unit.Value;
        }

        // Only the encrypted secret is stored, with its issue time in PasswordResetDate; the plain
        // value exists only in memory until it is mailed.
        var secret = _tokenGenerator.Generate();
        var resetMethod = passwordMethod with
                          {
                              PasswordResetSecret = EncryptionHelper.Encrypt(secret),
                              PasswordResetDate = _timeProvider.GetUtcDateTimeNow()
                          };

        // The user is saved as a copy whose method list swaps in the updated method, with a new
        // UpdatedUtcTime and MailError cleared; the clock is read again here, so this time can
        // differ slightly from PasswordResetDate.
        await _userDatabase.SaveAsync(user with
                                      {
                                          AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(
                                              user.AuthMethods.MustNotBeNull()
                                                  .Select(method => method.MethodType == PasswordAuthMethodProvider.MethodType ? resetMethod : method)),
                                          UpdatedUtcTime = _timeProvider.GetUtcDateTimeNow(),
                                          MailError = null
                                      },
                                      cancellationToken)
                              .ConfigureAwait(false);
        // The mail is sent after the save, so the stored secret is already in place when the mail
        // arrives; if sending throws, the saved secret remains.
        await _userAccountMail.SendPasswordResetMailForForgottenPasswordAsync(passwordMethod.Username, secret, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
