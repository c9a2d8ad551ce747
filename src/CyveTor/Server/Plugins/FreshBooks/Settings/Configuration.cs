namespace CyveTor.Server.Plugins.FreshBooks.Settings;

/// <summary>
/// The FreshBooks OAuth app the plugin signs in with, and the address FreshBooks redirects back to.
/// </summary>
public record Configuration(string ClientId, string ClientSecret, string RedirectUri);
