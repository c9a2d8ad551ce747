/*
 * Pairs an access token with a refresh token returned by authentication.
 */
namespace CyveTor.Server.Plugins.Zoom.Authentication;

public record Credentials(
   string AccessToken,
   string RefreshToken
);
