namespace Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;

/// <summary>
/// A matching help documentation section: its headings, link and markdown content.
/// </summary>
public record SearchHelpDocsResult(string Title, string Url, string Content);
