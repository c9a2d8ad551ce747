namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetEnvironments;

/// <summary>
/// The environments table and, for user fields, the users table its ownerRef column refers to.
/// </summary>
public record GetEnvironmentsForMcpResponse(string? Notes = null, McpTableModel? Environments = null, McpTableModel? Users = null);
