namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

/// <summary>
/// Members take numbers by position, from CoreDatabase 0 to Screenshots 2. Reordering them changes
/// the numbers.
/// </summary>
public enum BackupFeature
{
    /// <summary>
    /// The main database.
    /// </summary>
    CoreDatabase,

    /// <summary>
    /// The reports database.
    /// </summary>
    ReportsDatabase,

    /// <summary>
    /// The collected user screenshots.
    /// </summary>
    Screenshots
}
