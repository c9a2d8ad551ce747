namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

/// <summary>
/// A section of a help documentation article: its headings path, link and markdown content.
/// </summary>
public record HelpDocsSection(string Title, string Url, string Content);
