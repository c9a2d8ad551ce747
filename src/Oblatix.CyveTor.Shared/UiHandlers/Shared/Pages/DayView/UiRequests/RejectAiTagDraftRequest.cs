using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Rejects one AI tag draft (an activity of the tag timeline) of a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record RejectAiTagDraftRequest(int? UserId, int ActivityId) : IRequest<RejectAiTagDraftResponse>;
