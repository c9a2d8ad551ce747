namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// What the database pages of setup have chosen so far: the provider (<see cref="DatabaseProviderNames"/>), and for a
/// database server its name and an administrator's credentials, with which the next page creates the database.
/// </summary>
public class DatabaseSetupState
{
    public string DatabaseProvider { get; set; } = DatabaseProviderNames.Sqlite;

    public string? ServerName { get; set; }

    public string? AdminUsername { get; set; }

    public string? AdminPassword { get; set; }
}
