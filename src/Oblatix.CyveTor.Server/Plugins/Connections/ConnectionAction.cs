namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// A button of a connection in the connections settings: its label, and what the client does with the URL.
/// </summary>
public record ConnectionAction(string Name, ConnectionActionType Type, string Url);
