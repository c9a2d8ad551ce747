/*
 * Handles a connections update by asking the tag source service to update. The request's contents
 * are not used, and Unit is returned once the update completes.
 */
using Oblatix.CyveTor.Server.Plugins.TagSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class UpdateConnectionsRequestHandler : IRequestHandler<UpdateConnectionsRequest, Unit>
{
	readonly TagSourceService _tagSourceService;

	public UpdateConnectionsRequestHandler(TagSourceService tagSourceService)
	{
		_tagSourceService = tagSourceService;
	}

	public async Task<Unit> Handle(UpdateConnectionsRequest request, CancellationToken cancellationToken)
	{
		// The request's cancellation token is passed through to the service.
		await _tagSourceService.UpdateAsync(cancellationToken);

		return Unit.Value;
	}
}
