namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// The current user's client settings that the day view follows: whether they may delete tracked data and
/// screenshots.
/// </summary>
public record GetUserClientSettingsResponse(bool AllowDeleteTrackedDataAndScreenshots)
{
    public static GetUserClientSettingsResponse Create(bool allowDeleteTrackedDataAndScreenshots) => new(allowDeleteTrackedDataAndScreenshots);
}
