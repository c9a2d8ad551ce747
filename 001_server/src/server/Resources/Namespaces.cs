/*
 * Holds the default resource namespace constant.
 */
namespace Oblatix.CyveTor.Server.Resources;

public static class Namespaces
{
    public const string Default = "";
}
