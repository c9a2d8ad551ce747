/*
 * Names the three kinds of change a document can undergo: create, update and delete.
 */
namespace Oblatix.CyveTor.Shared.DocumentDb;

internal enum DocumentOperation
{
    Create,
    Update,
    Delete
}
