using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

/// <summary>
/// Asks the server to test a candidate connection (form values, not saved ones).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated, DeploymentLocation.MasterServerAndTenants)]
public record TestAiConnectionRequest(string? Endpoint, string? Model, string? ApiKey, AiReasoningEffortModel? ReasoningEffort) : IRequest<TestAiConnectionResponse>;
