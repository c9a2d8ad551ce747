using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.ExportAutoTagSettings;

/// <summary>
/// A user's (null: the current user's) auto tag settings.
/// </summary>
public record ExportAutoTagSettingsForMcpRequest(int? UserId = null) : IRequest<ExportAutoTagSettingsForMcpResponse>;
