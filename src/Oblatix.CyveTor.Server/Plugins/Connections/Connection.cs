namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// A plugin connection as the connections settings list it: what it is, whether it is connected, and its actions.
/// </summary>
public record Connection(string Id, string Name, string Description, string IconName, bool IsConnected, ConnectionAction[] Actions);
