/*
 * Defines the request and response records for deleting one auto tag: the request wraps the
 * caller's id into the shared mediator request, and the response keeps only the mediator's notes,
 * which may report other changed auto tags.
 */
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.DeleteAutoTag;

public record DeleteAutoTagServerMcpRequest(
    [property: Description("Id of the auto tag to delete, as returned by the get auto tags tool.")]
    string AutoTagId)
{
    public Shared.Mcp.Tools.DeleteAutoTag.DeleteAutoTagForMcpRequest CreateMediatorRequest() => 
        new(AutoTagId, null);
}

public record DeleteAutoTagServerMcpResponse(
    [property: Description("Result notes, including other auto tags that changed.")]
    string? Notes = null)
{
    public static DeleteAutoTagServerMcpResponse CreateFromMediatorResponse(Shared.Mcp.Tools.DeleteAutoTag.DeleteAutoTagForMcpResponse response) => new(
        Notes: response.Notes);
}
