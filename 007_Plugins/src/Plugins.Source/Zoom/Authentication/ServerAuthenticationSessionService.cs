/*
 * Finishes a Zoom login redirect and returns the URL the user is sent to next. The state and
 * authorization code go to AuthenticationSessionService. For a non-test session with no error, a
 * timeline is created, the refresh token is saved and the access token is cached. Other outcomes
 * become message URLs built by ConnectionUrls with translated text, and any exception is logged
 * and reported the same way.
 */
using System.IdentityModel.Tokens.Jwt;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Zoom.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Zoom.Authentication
{
   /// <summary>
   /// Service that handles authentication sessions (login) on the server side. 
   /// </summary>
   public class ServerAuthenticationSessionService(
      AuthenticationSessionService authenticationSessionService,
      TranslationCache translationCache,
      SettingsService settingsService,
      ConnectionUrls connectionUrls,
      ILogger<ServerAuthenticationSessionService> logger,
      AccessTokenCache accessTokenCache,
      ITenantAccessor tenantAccessor,
      TimeProvider timeProvider)
   {
      private readonly AuthenticationSessionService _authenticationSessionService = authenticationSessionService;
      private readonly TranslationCache _translationCache = translationCache;
      private readonly SettingsService _settingsService = settingsService;
      private readonly ConnectionUrls _connectionUrls = connectionUrls;
      private readonly ILogger<ServerAuthenticationSessionService> _logger = logger;
      private readonly AccessTokenCache _accessTokenCache = accessTokenCache;
      private readonly ITenantAccessor _tenantAccessor = tenantAccessor;
      private readonly TimeProvider _timeProvider = timeProvider;

      private Tenant Tenant => _tenantAccessor.Tenant;

      /// <summary>
      /// Callback method to which the authentication system should redirect the user after the 
      /// authentication is complete. 
      /// </summary>
      public async Task<string> HandleCallbackAsync(
         string state,
         string authorizationCode,
         ServerUser user,
         CancellationToken cancellationToken)
      {
         // Loaded outside the try so the catch block can still translate its error text; a failure
         // here is not caught and propagates to the caller.
         var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

         try
         {
            var result = await _authenticationSessionService.HandleCallbackAsync(
               state, authorizationCode, cancellationToken).ConfigureAwait(false);
            
            var session = result.Session;
            // Only a real, non-test session is persisted; a null or test session skips all saving
            // and falls through to a plain message without the MyConnections return target.
            if (session is not null && !session.IsTest)
            {
               if (result.ErrorMessage is not null)
               {
                  // A failed real login still returns the user to the connections page, showing
                  // the error.
                  return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage),
                     UrlMessageType.Error, ConnectionUrls.MyConnections);
               }

               var systemEnvironment = new SystemEnvironment
               {
                  {"deviceSystemName", SettingsService.TimelineDeviceName},
                  {"deviceName", SettingsService.TimelineDeviceName},
                  {"environmentId", PluginEnvironmentId.Create(SettingsService.DeviceId, Tenant.UserId)}
               };

               // The user id stays null unless the access token parses as a JWT with exactly one
               // "uid" claim; with several "uid" claims SingleOrDefault throws and the catch below
               // reports it.
               string? userId = null;
               var handler = new JwtSecurityTokenHandler();
               if (handler.CanReadToken(result.Tokens!.AccessToken))
               {
                  var jwtToken = handler.ReadToken(result.Tokens.AccessToken) as JwtSecurityToken;
                  userId = jwtToken?.Claims.SingleOrDefault(x => x.Type == "uid")?.Value;
               }

               // Tokens is read with the null-forgiving operator, so a real session with no error
               // and no tokens ends in the catch block.
               await _settingsService.CreateTimelineAndSaveRefreshTokenAsync(
                  user, systemEnvironment, userId, result.Tokens!.RefreshToken, cancellationToken).ConfigureAwait(false);
               // The entry is keyed by refresh token and expires ExpiresIn seconds after the
               // current UTC time, e.g. 10:00:00 with ExpiresIn 3600 gives 11:00:00.
               _accessTokenCache.Add(result.Tokens.RefreshToken, result.Tokens.AccessToken,
                  _timeProvider.GetUtcDateTimeNow().AddSeconds(result.Tokens.ExpiresIn));
               return ConnectionUrls.MyConnections;
            }

            if (result.ErrorMessage is not null)
            {
               return _connectionUrls.Message(CreateErrorMessage(translation, result.ErrorMessage), UrlMessageType.Error);
            }

            // Reached only for a null or test session with no error, reporting a successful
            // configuration test.
            return _connectionUrls.Message(
               translation.Mapper.GetValueOrDefault("zoom.testConfigurationSuccessful"), UrlMessageType.Info);
         }
         catch (Exception ex)
         {
            // The raw exception message is shown to the user after the translated connection error
            // prefix, and the redirect returns to the connections page.
            _logger.LogError(ex, "Error while handling callback for Zoom plugin");
            return _connectionUrls.Message(CreateErrorMessage(translation, ex.Message),
               UrlMessageType.Error, ConnectionUrls.MyConnections);
         }
      }

      private string CreateErrorMessage(Translation translation, string message)
      {
         // The translated prefix and the message are joined directly, with no separator added.
         return translation.Mapper.GetValueOrDefault("zoom.connectionError") + message;
      }
   }
}
