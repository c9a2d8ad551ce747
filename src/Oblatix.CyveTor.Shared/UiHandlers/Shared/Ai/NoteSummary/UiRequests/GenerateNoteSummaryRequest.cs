using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Ai.NoteSummary.UiRequests;

/// <summary>
/// Asks the AI for a summary of the current user's notes of a tag combination between two times.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GenerateNoteSummaryRequest(DateTime FromTime, DateTime ToTime, string TagCombination) : IRequest<GenerateNoteSummaryResponse>;
