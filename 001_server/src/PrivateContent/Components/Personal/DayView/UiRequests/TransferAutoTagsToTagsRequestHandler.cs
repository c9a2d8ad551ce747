/*
 * Transfers auto tags into tags for a single day and waits for the result, unlike the range
 * handler, which runs in the background. It resolves the user whose tags are edited, parses the
 * tag mode and calls the transfer service directly. The service's result is wrapped in the
 * response.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class TransferAutoTagsToTagsRequestHandler
	: IRequestHandler<TransferAutoTagsToTagsRequest, TransferAutoTagsToTagsResponse>
{
	readonly ServerTagEditingUserHelper _tagEditingUserHelper;
	readonly ServerTransferAutoTagsToTagsService _serverTransferAutoTagsToTagsService;

	public TransferAutoTagsToTagsRequestHandler(
		ServerTagEditingUserHelper tagEditingUserHelper,
		ServerTransferAutoTagsToTagsService serverTransferAutoTagsToTagsService
	)
	{
		_tagEditingUserHelper = tagEditingUserHelper;
		_serverTransferAutoTagsToTagsService = serverTransferAutoTagsToTagsService;
	}

	public async Task<TransferAutoTagsToTagsResponse> Handle(
		TransferAutoTagsToTagsRequest request,
		CancellationToken cancellationToken
	)
	{
		var user = await _tagEditingUserHelper
			.GetUserForTagEditingAsync(request.UserId, cancellationToken)
			.ConfigureAwait(false);

		// The parse is case-insensitive, as in the range handler. An unmatched mode throws before
		// the service is called.
		var tagMode = Enum.Parse<TagMode>(value: request.TagMode, ignoreCase: true);

		// The same date is passed as both start and end, so the service works on a one-day range.
		var result = await _serverTransferAutoTagsToTagsService
			.TransferAutoTagsToTagsAsync(
				request.Date,
				request.Date,
				user,
				tagMode: tagMode,
				request.TimelineKey,
				cancellationToken
			)
			.ConfigureAwait(false);

		return new TransferAutoTagsToTagsResponse(result);
	}
}
