using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

/// <summary>
/// Saves the order and visibility of the devices in the day view, for the current user or, as them, for a user
/// whose tags they may edit.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record SaveDeviceOrderRequest(int? UserId, DeviceOrderItemModel[] SaveDeviceOrderViewModel) : IRequest<Unit>;
