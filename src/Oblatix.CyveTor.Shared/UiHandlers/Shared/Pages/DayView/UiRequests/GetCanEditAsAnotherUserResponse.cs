namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Whether the current user may edit the tags of any other user.
/// </summary>
public record GetCanEditAsAnotherUserResponse(bool CanEditAsAnotherUser);
