namespace CyveTor.Server.Plugins.Zoom.Settings;

/// <summary>
/// The Zoom OAuth app the plugin signs in with, and the address Zoom redirects back to.
/// </summary>
public record Configuration(string ClientId, string ClientSecret, string RedirectUri);
