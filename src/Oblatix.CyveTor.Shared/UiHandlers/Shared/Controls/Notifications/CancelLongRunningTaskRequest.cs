using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Controls.Notifications;

/// <summary>
/// Cancels the long-running task whose in-progress notification the signed-in user has, by the notification's
/// cancel key.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record CancelLongRunningTaskRequest(string SingleInstanceKey) : IRequest<Unit>;
