namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// A device in the saved day view order, and whether it is shown.
/// </summary>
public record DeviceOrderItemModel(string EnvironmentId, bool IsVisible);
