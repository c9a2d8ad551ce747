namespace Oblatix.CyveTor.Shared;

public static class Paths
{
    public static string ApplicationDir { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>
    /// The folder that holds the application's settings files; the application folder unless an installation moves it.
    /// </summary>
    public static string ApplicationSettingsDir { get; set; } = ApplicationDir;

    /// <summary>
    /// Resolves a path relative to the application settings folder; an absolute path is returned as it is.
    /// </summary>
    public static string GetAbsolutePath(string path) => Path.GetFullPath(path, ApplicationSettingsDir);
}
