/*
 * Declares an options enum for deletes that has one value, None.
 */
namespace Oblatix.CyveTor.Shared.AppSettings;

public enum DeleteOptions
{
    None
}
