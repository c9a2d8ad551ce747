namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Connection;

/// <summary>
/// The AI connection settings currently stored in global settings.
/// </summary>
public record GetAiConnectionSettingsResponse(string? Endpoint, string? Model, string? ApiKey, AiReasoningEffortModel? ReasoningEffort);
