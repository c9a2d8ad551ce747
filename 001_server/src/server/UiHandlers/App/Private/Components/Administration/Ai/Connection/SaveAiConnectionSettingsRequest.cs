using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

/// <summary>
/// Transports the AI connection the administrator entered. Blank values clear
/// the corresponding setting.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated, DeploymentLocation.MasterServerAndTenants)]
public record SaveAiConnectionSettingsRequest(string? Endpoint, string? Model, string? ApiKey, AiReasoningEffortModel? ReasoningEffort) : IRequest<Unit>;
