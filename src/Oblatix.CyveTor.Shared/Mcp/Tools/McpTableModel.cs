namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// A table an MCP tool returns: the column names and one value per column in each row. Tables refer to each other's
/// rows through <c>ref</c> columns.
/// </summary>
public record McpTableModel(string[] Columns, object?[][] Rows);
