/*
 * Identifies CyveTor desktop or mobile clients older than version 2026.3. An application version
 * that cannot be parsed also counts as lacking MultiMethod support.
 */
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server.ClientEnvironmentHandling;

public static class CyveTorClientRules
{
	public static readonly Version FirstVersionWithMultiMethodSupport = new(2026, 3);

	public static bool IsCyveTorClientWithoutMultiMethodSupport(SystemEnvironment environment)
	{
		return environment.ApplicationName is "CyveTor" or "com.oblatix.cyvetor" &&
			   (!Version.TryParse(environment.ApplicationVersion, out var version) ||
				version < FirstVersionWithMultiMethodSupport);
	}
}
