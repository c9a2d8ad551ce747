namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// The users whose tags the current user may edit.
/// </summary>
public record GetUsersForEditingResponse(ChooseUserForTaggingModel[] Users);
