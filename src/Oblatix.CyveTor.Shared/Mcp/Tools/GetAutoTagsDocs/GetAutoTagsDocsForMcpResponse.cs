namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTagsDocs;

/// <summary>
/// The markdown documentation of the auto tag settings format.
/// </summary>
public record GetAutoTagsDocsForMcpResponse(string? Notes = null, string? Documentation = null);
