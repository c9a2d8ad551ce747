using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Cancels the running AI tagging of a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record CancelAiTaggingRequest(int? UserId) : IRequest<Unit>;
