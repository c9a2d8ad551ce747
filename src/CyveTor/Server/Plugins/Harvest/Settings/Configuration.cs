namespace CyveTor.Server.Plugins.Harvest.Settings;

/// <summary>
/// The Harvest OAuth app the plugin signs in with, and the address Harvest redirects back to.
/// </summary>
public record Configuration(string ClientId, string ClientSecret, string RedirectUri);
