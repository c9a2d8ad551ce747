using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.SaveAutoTag;

/// <summary>
/// Adds or replaces one auto tag of a user (null: the current user).
/// </summary>
public record SaveAutoTagForMcpRequest(AutoTagModel AutoTag, int? UserId) : IRequest<SaveAutoTagForMcpResponse>;
