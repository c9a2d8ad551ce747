namespace Oblatix.CyveTor.Server.Ai.NoteSummary;

/// <summary>
/// The messages that ask the AI model for a summary of notes.
/// </summary>
public record NoteSummaryPrompt(string SystemPrompt, string UserPrompt);
