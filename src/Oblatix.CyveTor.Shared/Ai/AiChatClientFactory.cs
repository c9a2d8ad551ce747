using Microsoft.Extensions.AI;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.Providers.OpenAiCompatible;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Ai;

/// <summary>
/// Creates the chat clients of the AI features from the AI connection in the settings. The global setting
/// <c>ai.hidden</c> hides the AI features altogether.
/// </summary>
public class AiChatClientFactory(GlobalAppSettings appSettings)
{
    public const string NotConfiguredErrorCode = "Ai/NotConfigured";

    /// <summary>Whether the AI features are hidden on this server.</summary>
    public bool IsHidden() => appSettings.GetSnapshotForGlobalScope().Get<bool>("ai.hidden");

    /// <summary>Whether the AI features are shown and the settings hold a complete AI connection.</summary>
    public bool IsConfigured(IGlobalAppSettingsSnapshot snapshot) => !IsHidden() && snapshot.GetAiConfiguration() is { IsComplete: true };

    /// <summary>A chat client for the AI connection of the settings; throws where there is none.</summary>
    public IChatClient CreateChatClient(IGlobalAppSettingsSnapshot snapshot)
    {
        if (!IsConfigured(snapshot))
        {
            throw new OperationValidationException("AI is not configured", NotConfiguredErrorCode);
        }

        return OpenAiCompatibleChatClientFactory.CreateChatClient(snapshot.GetAiConfiguration()!);
    }
}
