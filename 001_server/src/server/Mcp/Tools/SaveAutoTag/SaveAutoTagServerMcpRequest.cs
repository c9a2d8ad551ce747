/*
 * Carries one auto tag model from an MCP client and turns it into the shared save request, with
 * null as its second argument.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveAutoTag;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveAutoTag;

public record SaveAutoTagServerMcpRequest(
    [Description("One auto tag, in the format the get auto tags tool returns.")] AutoTagModel AutoTag)
{
    public SaveAutoTagForMcpRequest CreateMediatorRequest()
        => new(AutoTag, null);
}
