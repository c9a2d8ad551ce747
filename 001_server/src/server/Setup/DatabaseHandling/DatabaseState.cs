namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// UpToDate is 0, so an unassigned state reads as up to date rather than NotConfigured. Set it
/// explicitly.
/// </summary>
public enum DatabaseState
{
    /// <summary>
    /// The database exists and its schema matches the application exactly.
    /// </summary>
    UpToDate,

    /// <summary>
    /// No database is configured, or the configured database point to nowhere.
    /// </summary>
    NotConfigured,

    /// <summary>
    /// The database exists, its schema is compatible with the application,
    /// but scripts exist that have not been applied yet.
    /// </summary>
    UpgradeNeeded,

    /// <summary>
    /// The database exists, but its schema is not compatible with the
    /// application in a way that cannot be updated.
    /// </summary>
    IncompatibleVersion
}
