/*
 * Supplies SystemInfo's application name and version string from constructor arguments, falling
 * back to the main assembly's version attributes.
 */
using System.Reflection;

namespace Oblatix.CyveTor.Shared.SystemInformation;

public class DotnetCoreSystemInfo : SystemInfo
{
    /// <summary>
    /// If no version is given and both assembly attributes are missing, the string becomes "0.0.0",
    /// which ApplicationVersion parses to 0.0.0.
    /// </summary>
    public DotnetCoreSystemInfo(DateTimeOffset applicationStartTime, string[] commandLineArguments, string? machineName,
        string? userName, string applicationName, string? applicationDir, string? version)
    {
        ApplicationName = applicationName;
        // Without a given version, the main assembly's informational version, less its source revision ("+...").
        ApplicationVersionString = version
            ?? MainAssembly.Current.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? MainAssembly.Current.GetName().Version?.ToString()
            ?? "0.0.0";
    }

    public override string ApplicationName { get; }

    public override string ApplicationVersionString { get; }
}
