/*
 * Carries a save result back to the MCP client: the notes and the saved auto tag, both null when
 * not set. The factory copies both values from the mediator response.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveAutoTag;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveAutoTag;

public record SaveAutoTagServerMcpResponse(
    [Description("Result notes, including other auto tags that changed.")] string? Notes = null,
    [Description("The saved auto tag.")] AutoTagModel? AutoTag = null)
{
    public static SaveAutoTagServerMcpResponse CreateFromMediatorResponse(SaveAutoTagForMcpResponse response)
        => new(response.Notes, response.AutoTag);
}
