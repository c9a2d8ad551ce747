/*
 * Holds, process-wide, how the program is hosted; it stays Direct until something sets it.
 */
namespace Oblatix.CyveTor.Shared;

public static class HostEnvironment
{
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Direct;
}
