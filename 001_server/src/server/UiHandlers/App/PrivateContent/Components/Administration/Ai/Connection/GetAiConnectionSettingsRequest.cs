/*
 * Parameterless mediator request for the AI connection settings, restricted to administration
 * access and marked with DeploymentLocation.Local.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

[UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.Administration, DeploymentLocation.Local)]
public record GetAiConnectionSettingsRequest : IRequest<GetAiConnectionSettingsResponse>;
