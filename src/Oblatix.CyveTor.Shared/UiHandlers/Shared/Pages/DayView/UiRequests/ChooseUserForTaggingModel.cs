namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// A user to choose for editing tags as them.
/// </summary>
public record ChooseUserForTaggingModel(string DisplayName, string UserId);
