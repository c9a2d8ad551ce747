/*
 * Stores the starter message settings as one value under a single key. Reading falls back to the
 * empty settings when none are stored, so callers never get null.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;

/// <summary>
/// Reads and writes the starter message settings, stored under <c>ai.chat.starterMessages</c>.
/// </summary>
public static class AiStarterMessagesSettingsExtensions
{
    private const string Key = "ai.chat.starterMessages";

    public static AiStarterMessagesSettings GetAiStarterMessagesSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<AiStarterMessagesSettings?>(Key) ?? AiStarterMessagesSettings.Empty;

    /// <summary>
    /// Replaces the whole stored value.
    /// </summary>
    public static void SetAiStarterMessagesSettings(this IGlobalAppSettingsWriter writer, AiStarterMessagesSettings settings) =>
        writer.Update(Key, settings);
}
