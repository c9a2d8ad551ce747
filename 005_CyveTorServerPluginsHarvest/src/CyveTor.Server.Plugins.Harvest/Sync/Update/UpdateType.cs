/*
 * Three change kinds, Create, Update and Delete, holding the default enum values zero, one and
 * two.
 */
namespace CyveTor.Server.Plugins.Harvest.Sync.Update;

public enum UpdateType
{
    Create,
    Update,
    Delete
}
