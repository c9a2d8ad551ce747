namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// The kinds of groups that timelines summarize activities by, as MCP tools name them.
/// </summary>
public enum SummaryTypeModel
{
    Application,
    ApplicationAndTitle,
    Document,
    WebSite,
    ComputerUsage,
    Tag
}
