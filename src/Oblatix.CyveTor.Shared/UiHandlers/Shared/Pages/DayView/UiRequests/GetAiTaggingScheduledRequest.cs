using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Asks whether AI tagging runs daily for a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetAiTaggingScheduledRequest(int? UserId) : IRequest<GetAiTaggingScheduledResponse>;
