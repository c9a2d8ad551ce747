/*
 * Answers a tag-editor request for the users and teams a picker can show, by fetching the
 * UserPickerModel from UserPickerUsersAndTeamsProvider and wrapping it unchanged in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class GetTeamsAndUsersForTagEditingRequestHandler(UserPickerUsersAndTeamsProvider userPickerUsersAndTeamsService) : IRequestHandler<GetTeamsAndUsersForTagEditingRequest, GetTeamsAndUsersForTagEditingResponse>
{
	public async Task<GetTeamsAndUsersForTagEditingResponse> Handle(GetTeamsAndUsersForTagEditingRequest request, CancellationToken cancellationToken)
	{
		// The request carries nothing used here; only the cancellation token is passed on.
		UserPickerModel userPickerModel = await userPickerUsersAndTeamsService.Get(cancellationToken).ConfigureAwait(false);
		return new GetTeamsAndUsersForTagEditingResponse(userPickerModel);
	}
}
