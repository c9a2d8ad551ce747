/*
 * Detects CyveTor clients whose version predates multi-method authentication support.
 */
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.ClientEnvironmentHandling;

public static class CyveTorClientRules
{
    public static readonly Version FirstVersionWithMultiMethodSupport = new(2026, 3);

    public static bool IsCyveTorClientWithoutMultiMethodSupport(SystemEnvironment environment)
    {
        bool isCyveTorClient = environment.ApplicationName is "CyveTor" or "com.oblatix.cyvetor";
        if (!isCyveTorClient) return false;

        bool hasVersion = Version.TryParse(environment.ApplicationVersion, out var version);
        // A missing or unparsable version counts as old. For example, "2026.2" returns true, while
        // "2026.3" and "2026.3.1" return false.
        return !hasVersion || version < FirstVersionWithMultiMethodSupport;
    }
}
