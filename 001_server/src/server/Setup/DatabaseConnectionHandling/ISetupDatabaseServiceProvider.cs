/*
 * Adds an IsInitialized flag to a service provider used during setup.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public interface ISetupDatabaseServiceProvider : IServiceProvider
{
    bool IsInitialized { get; }
}
