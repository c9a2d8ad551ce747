using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Starts AI tagging of a day (null: the client's today) for a user (null: the current user).
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record StartAiTaggingRequest(int? UserId, DateOnly? DayDate) : IRequest<Unit>;
