/*
 * Starts AI tagging of one day in the background and returns without waiting for it to finish. The
 * start helper resolves the user to tag, and the day defaults to the client's current date. A run
 * that is already in progress is reported to the UI as a validation error with its own code.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Client;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class StartAiTaggingRequestHandler : IRequestHandler<StartAiTaggingRequest, Unit>
{
	readonly AiTagStartHelper _startHelper;
	readonly IClientContextAccessor _clientContextAccessor;
	readonly IUserAccessor _userAccessor;
	readonly AiTagBackgroundRunner _backgroundRunner;


	public StartAiTaggingRequestHandler(
		AiTagStartHelper startHelper,
		IClientContextAccessor clientContextAccessor,
		IUserAccessor userAccessor,
		AiTagBackgroundRunner backgroundRunner
	)
	{
		_startHelper = startHelper;
		_clientContextAccessor = clientContextAccessor;
		_userAccessor = userAccessor;
		_backgroundRunner = backgroundRunner;
	}

	public async Task<Unit> Handle(
		StartAiTaggingRequest request,
		CancellationToken cancellationToken
	)
	{
		var user = await _startHelper
			.GetUserForRunAsync(request.UserId, cancellationToken)
			.ConfigureAwait(false);

		// With no day in the request, the date part of the client context's time is used.
		var dayDate = request.DayDate ?? _clientContextAccessor.Context.Time.ToDateOnly();

		try
		{
			// The tagged user and the acting user's id are passed separately, because the request
			// may name a user other than the caller.
			_backgroundRunner.Start(user, _userAccessor.User.UserId, dayDate);
		}
		catch (TaskAlreadyRunningException)
		{
			throw new OperationValidationException(
				"AI tagging is already running",
				"AiTagging/DuplicateTask"
			);
		}

		return Unit.Value;
	}
}
