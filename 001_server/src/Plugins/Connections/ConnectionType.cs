/*
 * Display data for one kind of connection a plugin offers.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections;

public record ConnectionType(
    string Name,
    string Description,
    ConnectionAction Action,
    string IconName);
