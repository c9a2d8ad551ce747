namespace Oblatix.CyveTor.Server.Mcp.Tools;

/// <summary>
/// A row of an environments table: its ref, the environment and its owner's users-table ref.
/// </summary>
public record EnvironmentTableRow(int Ref, EnvironmentModel Environment, int? OwnerRef);
