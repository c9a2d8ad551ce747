namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// The OAuth app an administrator registered at a plugin's service for the server.
/// </summary>
public record OAuthAppModel(string ClientId, string ClientSecret);
