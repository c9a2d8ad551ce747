using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTags;

/// <summary>
/// A user's (null: the current user's) auto tags, by id, by OData filter, or all.
/// </summary>
public record GetAutoTagsForMcpRequest(string[]? AutoTagIds, string? Filter, int? UserId) : IRequest<GetAutoTagsForMcpResponse>;
