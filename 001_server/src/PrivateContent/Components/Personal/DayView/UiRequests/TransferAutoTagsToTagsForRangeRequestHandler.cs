/*
 * Starts a background transfer of auto tags into tags over a date range and returns before the
 * transfer finishes. It resolves the user whose tags are edited and parses the tag mode. It hands
 * these to the runner along with the acting user, the range and the timeline key. A transfer that
 * is already running becomes a validation error.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class TransferAutoTagsToTagsForRangeRequestHandler
	: IRequestHandler<TransferAutoTagsToTagsForRangeRequest, Unit>
{
	readonly ServerTagEditingUserHelper _tagEditingUserHelper;
	readonly AutoTagTransferBackgroundRunner _backgroundRunner;
	readonly IUserAccessor _userAccessor;

	public TransferAutoTagsToTagsForRangeRequestHandler(
		ServerTagEditingUserHelper tagEditingUserHelper,
		AutoTagTransferBackgroundRunner backgroundRunner,
		IUserAccessor userAccessor
	)
	{
		_tagEditingUserHelper = tagEditingUserHelper;
		_backgroundRunner = backgroundRunner;
		_userAccessor = userAccessor;
	}

	public async Task<Unit> Handle(
		TransferAutoTagsToTagsForRangeRequest request,
		CancellationToken cancellationToken
	)
	{
		// The acting user is kept apart from the resolved target user; the two differ when
		// request.UserId names someone else.
		var currentUser = _userAccessor.User;

		var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
			.ConfigureAwait(false);

		// Parsing ignores case. A name that matches no TagMode member makes Enum.Parse throw
		// ArgumentException, so no transfer starts.
		var tagMode = Enum.Parse<TagMode>(value: request.TagMode, ignoreCase: true);

		try
		{
			_backgroundRunner.StartRange(
				user,
				currentUser.UserId,
				request.From,
				request.To,
				tagMode,
				request.TimelineKey
			);
		}
		catch (TaskAlreadyRunningException)
		{
			throw new OperationValidationException(
				$"Transfer autotags to tags is already running",
				"AutoTags/DuplicateTransferTask"
			);
		}

		return Unit.Value;
	}
}
