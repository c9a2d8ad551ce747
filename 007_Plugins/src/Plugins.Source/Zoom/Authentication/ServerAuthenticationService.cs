using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using CyveTor.Server.Plugins.Zoom.Settings;

namespace CyveTor.Server.Plugins.Zoom.Authentication
{
   /// <summary>
   /// Authentication service used by the server-side of the integration (handling session requests, 
   /// synchronization, etc.). 
   /// </summary>
   public class ServerAuthenticationService(
      AuthenticationService authenticationService,
      GlobalAppSettings appSettings,
      IE ie)
   {
      private readonly AuthenticationService _authenticationService = authenticationService;
      private readonly GlobalAppSettings _appSettings = appSettings;
      private readonly IE _ie = ie;

      /// <summary>
      /// Ensures that the plugin is authenticated with the third-party service and returns 
      /// a valid access token that can be used to communicate with the service's web API.
      /// </summary>
      public async Task<Credentials> EnsureAuthenticatedAsync()
      {
         // Token and configuration come from one snapshot, so both reflect the same settings
         // state.
         var appSettingsSnapshot = _appSettings.GetSnapshot();
         var refreshToken = appSettingsSnapshot.GetZoomRefreshToken(_ie);
         var configuration = appSettingsSnapshot.GetZoomConfiguration(_ie);
         var credentials = await _authenticationService.EnsureAuthenticatedAsync(configuration, refreshToken)
            .ConfigureAwait(false);

         // The service may return a rotated refresh token. A changed token replaces the stored
         // one, and an unchanged token skips the settings write.
         if (!credentials.RefreshToken.Equals(refreshToken))
         {
            // The updater is disposed when the block ends, after CommitAsync has written the new
            // token.
            using var updater = await _appSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.SetZoomRefreshToken(credentials.RefreshToken, _ie);
            await updater.CommitAsync().ConfigureAwait(false);
         }

         return credentials;
      }
   }
}
