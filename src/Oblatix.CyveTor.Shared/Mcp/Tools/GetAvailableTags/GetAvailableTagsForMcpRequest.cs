using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetAvailableTags;

/// <summary>
/// The tag combinations available to a user (null: the current user), most recently used first.
/// </summary>
public record GetAvailableTagsForMcpRequest(string[] Fields, int? UserId, bool IncludeExternalSources, string? Filter, int MaxRowCount) : IRequest<GetAvailableTagsForMcpResponse>;
