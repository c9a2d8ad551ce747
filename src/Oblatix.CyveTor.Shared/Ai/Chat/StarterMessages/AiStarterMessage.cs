namespace Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;

/// <summary>
/// A starter message the server ships: a title the AI chat offers and the instructions it sends when chosen.
/// </summary>
public record AiStarterMessage(string Id, string Title, string Instructions);
