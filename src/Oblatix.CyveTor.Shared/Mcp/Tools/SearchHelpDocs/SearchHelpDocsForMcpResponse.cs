namespace Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;

/// <summary>
/// The best matching help documentation sections.
/// </summary>
public record SearchHelpDocsForMcpResponse(string? Notes = null, SearchHelpDocsResult[]? Results = null);
