using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.ImportAutoTagSettings;

/// <summary>
/// Replaces a user's (null: the current user's) auto tag settings with the JSON ones.
/// </summary>
public record ImportAutoTagSettingsForMcpRequest(string AutoTagSettings, int? UserId) : IRequest<ImportAutoTagSettingsForMcpResponse>;
