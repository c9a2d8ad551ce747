/*
 * Declares getting one connection's configuration from a connection context.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections;

public interface IConnectionConfigurationProvider
{
    Connection GetConnectionConfiguration(ConnectionContext context);
}
