/*
 * Lists database creation outcomes, separating existing core or reports databases from login
 * failure.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public enum CreateDatabaseResult
{
    Success,
    CoreDatabaseExists,
    ReportsDatabaseExists,
    OwnerLoginFailed
}
