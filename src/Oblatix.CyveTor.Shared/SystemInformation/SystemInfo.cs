namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// What the running application is.
/// </summary>
public abstract class SystemInfo
{
    public static SystemInfo Current { get; set; } = null!;

    public abstract string ApplicationVersionString { get; }
}
