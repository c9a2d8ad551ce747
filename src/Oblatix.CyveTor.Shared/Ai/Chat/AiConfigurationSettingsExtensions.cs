using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Ai.Chat;

/// <summary>
/// Reads and writes the AI connection, stored in the settings under <c>ai.connection</c>.
/// </summary>
public static class AiConfigurationSettingsExtensions
{
    private const string Key = "ai.connection";

    /// <summary>The stored AI connection; null where none is stored.</summary>
    public static AiConfiguration? GetAiConfiguration(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<AiConfiguration?>(Key);

    /// <summary>Stores the AI connection; one without any value removes the stored one.</summary>
    public static void SetAiConfiguration(this IGlobalAppSettingsWriter writer, AiConfiguration configuration)
    {
        if (configuration is { Endpoint: null, ApiKey: null, Model: null, ReasoningEffort: null })
        {
            writer.Delete(Key);
        }
        else
        {
            writer.Update(Key, configuration);
        }
    }
}
