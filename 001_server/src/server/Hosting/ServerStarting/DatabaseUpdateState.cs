/*
 * Tracks whether startup is creating, upgrading, or not updating the database.
 */
namespace Oblatix.CyveTor.Server.Hosting.ServerStarting;

public enum DatabaseUpdateState
{
    None,
    Creating,
    Upgrading
}
