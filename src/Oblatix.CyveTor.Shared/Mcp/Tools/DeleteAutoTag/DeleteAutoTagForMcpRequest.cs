using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.DeleteAutoTag;

/// <summary>
/// Deletes one auto tag of a user (null: the current user).
/// </summary>
public record DeleteAutoTagForMcpRequest(string AutoTagId, int? UserId) : IRequest<DeleteAutoTagForMcpResponse>;
