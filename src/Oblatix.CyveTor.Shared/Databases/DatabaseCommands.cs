using System.Data.Common;

namespace Oblatix.CyveTor.Shared.Databases;

internal static class DatabaseCommands
{
    /// <summary>
    /// A command whose parameters @p0, @p1, … have the given values (null for NULL).
    /// </summary>
    public static DbCommand Create(DbConnection connection, DbTransaction? transaction, string sql, params object?[] values)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@p" + i;
            parameter.Value = values[i] ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        return command;
    }
}
