namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Whether auto tags are copied to tags daily.
/// </summary>
public record GetAutoTagTransferScheduledResponse(bool Enabled);
