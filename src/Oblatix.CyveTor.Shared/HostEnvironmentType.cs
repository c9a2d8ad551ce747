/*
 * Lists the ways the program can be hosted, as read through HostEnvironment.Type.
 */
namespace Oblatix.CyveTor.Shared;

public enum HostEnvironmentType
{
    Direct,
    Service,
    IIS,
    Client
}
