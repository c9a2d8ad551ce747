using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using CyveTor.Server.Plugins.Harvest.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.Authentication;

/// <summary>
/// Handles authentication callback.
/// </summary>
public class ServerAuthenticationSessionService
{
    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly TranslationCache _translationCache;
    private readonly SettingsService _settingsService;
    private readonly ConnectionUrls _connectionUrls;
    private readonly AccessTokenCache _accessTokenCache;
    private readonly ILogger<ServerAuthenticationSessionService> _logger;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerAuthenticationSessionService"/> class.
    /// </summary>
    public ServerAuthenticationSessionService(AuthenticationSessionService authenticationSessionService, TranslationCache translationCache, SettingsService settingsService, ConnectionUrls connectionUrls, AccessTokenCache accessTokenCache, ILogger<ServerAuthenticationSessionService> logger, IMultitenancySettings multitenancySettings, TimeProvider timeProvider) {
        _authenticationSessionService = authenticationSessionService;
        _translationCache = translationCache;
        _settingsService = settingsService;
        _connectionUrls = connectionUrls;
        _accessTokenCache = accessTokenCache;
        _logger = logger;
        _multitenancySettings = multitenancySettings;
        _timeProvider = timeProvider;
    }

    /// <summary>
    ///     Handles OAuth callback, validates state and authorization code.
    ///     This method is called by the browser after the user has been redirected from
    ///     the OAuth provider to the callback url.
    ///     The url contains the authorization code and the state which can be used
    ///     to validate the authentication session.
    ///     This is also the place for exchanging the authorization code for an access token
    ///     and saving user specific data.
    ///     If an error occurs (like invalid session), an error message is displayed to the user.
    ///     If handling callback succeeds, we redirect to the configuration page.
    /// </summary>
    public async Task<string> HandleCallbackAsync(string state, string authorizationCode, string scope, CancellationToken cancellationToken) {
        // Loaded outside the try so the catch block can still build a translated message. A
        // failure here leaves this method uncaught.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // Declared before the try so the catch block can still pick the admin or user return page.
        // It stays false if the session lookup throws first.
        var isAdminSession = false;

        try {
            var (session, tokens, errorMessage) = await _authenticationSessionService.HandleCallbackAsync(state, authorizationCode, cancellationToken)
                .ConfigureAwait(false);

            // A null session counts as a non-admin session.
            isAdminSession = session?.IsAdminSession == true;

            // If authentication session is not test, we redirect to the connections page
            if (session is not null && session.IsTest is false) {
                // An error from the callback is checked before the tokens, so it wins even if
                // tokens came back.
                if (errorMessage is not null) {
                    return _connectionUrls.Message(CreateErrorMessage(translation, errorMessage), UrlMessageType.Error, isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                // This also catches a null tokens object, not just a missing access token.
                if (tokens?.AccessToken is null) {
                    return _connectionUrls.Message(CreateErrorMessage(translation, "Access token not set"), UrlMessageType.Error, isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
                }

                // The cache is keyed by the refresh token. Expiry is now plus ExpiresInSeconds;
                // for example, 3600 gives one hour from the current UTC time. The entry is added
                // before saving settings, so it remains even if saving fails.
                _accessTokenCache.Add(tokens.RefreshToken, tokens.AccessToken, _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).AddSeconds(tokens.ExpiresInSeconds));

                if (isAdminSession) {
                    await _settingsService.SaveAdminDataAsync(tokens, scope).ConfigureAwait(false);
                }
                else {
                    var accountDataSaved = await _settingsService.TryGetAndSaveUsersDataAsync(tokens).ConfigureAwait(false);
                    // This error gives no return page, unlike the other errors in this branch.
                    if (accountDataSaved is false) {
                        return _connectionUrls.Message(CreateErrorMessage(translation, "Harvest user with same account Id already connected"), UrlMessageType.Error);
                    }
                }

                // Admins land on the settings form. Which form depends on whether multitenancy is
                // enabled.
                return isAdminSession
                    ? _multitenancySettings.Enabled ? _connectionUrls.MyConnectionsForm("settings") : _connectionUrls.ConnectionsConfigurationForm("settings")
                    : ConnectionUrls.MyConnections;
            }

            // Reached for test sessions and when no session was found.
            if (errorMessage is not null) {
                return _connectionUrls.Message(CreateErrorMessage(translation, errorMessage), UrlMessageType.Error);
            }

            return _connectionUrls.Message(translation.Mapper["harvest.testConfigurationSuccessful"], UrlMessageType.Success);
        }
        catch (Exception exception) {
            // The exception message itself is appended to the text shown to the user.
            _logger.LogError(exception, "Error while handling callback for Harvest plugin");
            return _connectionUrls.Message(CreateErrorMessage(translation, exception.Message), UrlMessageType.Error, isAdminSession ? ConnectionUrls.ConnectionsConfiguration : ConnectionUrls.MyConnections);
        }
    }

    private string CreateErrorMessage(Translation translation, string message) {
        // A missing translation key gives null, and concatenating null yields just the message.
        return translation.Mapper.GetValueOrDefault("harvest.connectionError") + message;
    }
}
