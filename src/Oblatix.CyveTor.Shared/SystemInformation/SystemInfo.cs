namespace Oblatix.CyveTor.Shared.SystemInformation;

/// <summary>
/// What the running application is.
/// </summary>
public abstract class SystemInfo
{
    public static SystemInfo Current { get; set; } = null!;

    public abstract string ApplicationName { get; }

    public abstract string ApplicationVersionString { get; }

    /// <summary>
    /// The version's numeric part (e.g. 2026.3.0 of 2026.3.0-beta1).
    /// </summary>
    public Version ApplicationVersion => Version.Parse(new string(ApplicationVersionString.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.'));

    public bool IsWindows() => OperatingSystem.IsWindows();
}
