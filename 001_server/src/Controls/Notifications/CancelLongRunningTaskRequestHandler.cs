/*
 * Cancels a long-running task for the current user, but only when that user has an in-progress
 * notification carrying the same cancel key; a key absent from the user's own in-progress
 * notifications is ignored.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Controls.Notifications;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.Notifications;

public class CancelLongRunningTaskRequestHandler : IRequestHandler<CancelLongRunningTaskRequest, Unit>
{
	private readonly LongRunningTaskCancellationManager _cancellationManager;
	private readonly NotificationService _notificationService;
	private readonly IUserAccessor _userAccessor;

	public CancelLongRunningTaskRequestHandler(
		LongRunningTaskCancellationManager cancellationManager,
		NotificationService notificationService,
		IUserAccessor userAccessor
	)
	{
		_cancellationManager = cancellationManager;
		_notificationService = notificationService;
		_userAccessor = userAccessor;
	}

	public async Task<Unit> Handle(CancelLongRunningTaskRequest request, CancellationToken cancellationToken)
	{
		var notifications = await _notificationService.GetAllForUserAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);

		// Other notification types with a matching key do not qualify; when nothing matches, the
		// request returns Unit.Value without touching the cancellation manager.
		if (notifications.Any(n => n.Type == NotificationType.InProgress && n.CancelKey == request.SingleInstanceKey))
		{
			await _cancellationManager.CancelTaskAsync(request.SingleInstanceKey).ConfigureAwait(false);
		}

		return Unit.Value;
	}
}
