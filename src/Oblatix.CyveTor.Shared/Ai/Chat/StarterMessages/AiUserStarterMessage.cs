namespace Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;

/// <summary>
/// A starter message an administrator added: a title the AI chat offers and the instructions it sends when chosen.
/// </summary>
public record AiUserStarterMessage(string Id, string Title, string Instructions, bool Enabled);
