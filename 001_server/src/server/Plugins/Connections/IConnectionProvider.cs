/*
 * Declares getting connections, connection types and an onboarding help connection, all from one
 * ConnectionContext.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections;

public interface IConnectionProvider
{
    Connection[] GetConnections(ConnectionContext context);
    ConnectionType[] GetConnectionTypes(ConnectionContext context);
    OnboardingConnection GetHelpConnection(ConnectionContext context);
}
