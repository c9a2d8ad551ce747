using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Rejects all AI tag drafts of a day (null: the client's today) of a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record RejectAllAiTagDraftsRequest(int? UserId, DateOnly? DayDate) : IRequest<RejectAllAiTagDraftsResponse>;
