namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Ai.NoteSummary.UiRequests;

/// <summary>
/// The AI's summary of the notes; null where there were no notes.
/// </summary>
public record GenerateNoteSummaryResponse(string? Summary);
