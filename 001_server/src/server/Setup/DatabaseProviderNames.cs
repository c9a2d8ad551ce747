/*
 * Holds the database provider name strings: SQLite, PostgreSql and MsSql.
 */
namespace Oblatix.CyveTor.Server.Setup;

public static class DatabaseProviderNames
{
    public const string Sqlite = "SQLite";
    public const string PostgreSql = "PostgreSql";
    public const string MsSql = "MsSql";
}
