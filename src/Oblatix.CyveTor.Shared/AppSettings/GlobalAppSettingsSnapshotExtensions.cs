namespace Oblatix.CyveTor.Shared.AppSettings;

public static class GlobalAppSettingsSnapshotExtensions
{
    /// <summary>
    /// The data folder (setting <c>dataDir</c>), relative to the application settings folder.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) =>
        Paths.GetAbsolutePath(snapshot.Get<string>("dataDir"));

    /// <summary>
    /// The logs folder (setting <c>logsDir</c>), relative to the data folder.
    /// </summary>
    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) =>
        Path.GetFullPath(snapshot.Get<string>("logsDir"), snapshot.DataDir());

    /// <summary>
    /// The earliest date of activity data that the server keeps and shows, if any.
    /// </summary>
    public static DateOnly? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DateOnly?>("minActivityDate");

    /// <summary>
    /// The HTTP.sys authentication protocols (e.g. NTLM, Negotiate); null for the default ones.
    /// </summary>
    public static string[]? AuthenticationProtocols(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string[]?>("web.authentication.protocols");
}
