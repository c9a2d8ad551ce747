/*
 * Describes one matching help-documentation section returned to MCP clients, with each field's
 * meaning given by its Description attribute.
 */
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SearchHelpDocs;

public record SearchHelpDocsServerMcpResult([
    Description("Product, article and section headings, for example 'Windows client > Autotagging > Rules'.")]
    string Title,
    [Description("Link to the section on the configured documentation site.")]
    string Url,
    [Description("Section content as markdown.")]
    string Content)
    ;
