namespace Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;

/// <summary>
/// The administrators' starter messages and which of the server's own (<see cref="AiStarterMessages.System"/>) are disabled.
/// </summary>
public record AiStarterMessagesSettings(AiUserStarterMessage[]? UserMessages, string[]? DisabledSystemMessageIds)
{
    public static AiStarterMessagesSettings Empty { get; } = new(null, null);

    public bool IsSystemEnabled(string id) => DisabledSystemMessageIds?.Contains(id) != true;

    public AiUserStarterMessage? FindUserMessage(string id) => UserMessages?.FirstOrDefault(m => m.Id == id);

    /// <summary>The settings with the message added, or replacing the one with its id.</summary>
    public AiStarterMessagesSettings WithUserMessage(AiUserStarterMessage message)
    {
        var messages = UserMessages ?? [];
        return this with
        {
            UserMessages = messages.Any(m => m.Id == message.Id)
                ? messages.Select(m => m.Id == message.Id ? message : m).ToArray()
                : [.. messages, message],
        };
    }

    public AiStarterMessagesSettings WithoutUserMessage(string id) =>
        this with { UserMessages = UserMessages?.Where(m => m.Id != id).ToArray() };

    public AiStarterMessagesSettings WithSystemEnabled(string id, bool enabled)
    {
        var disabled = (DisabledSystemMessageIds ?? []).Where(d => d != id);
        return this with { DisabledSystemMessageIds = (enabled ? disabled : disabled.Append(id)).ToArray() };
    }
}
