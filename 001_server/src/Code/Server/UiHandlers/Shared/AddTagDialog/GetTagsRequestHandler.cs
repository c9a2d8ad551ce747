/*
 * Answers the add-tag dialog's request for tags by reading the available tags for the requested
 * user, with or without external sources as the request asks. It returns the server tags, every
 * recent tag converted to a model, and the billable label.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.AddTagDialog;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.AddTagDialog;

public class GetTagsRequestHandler(AvailableTagsReader availableTagsReader) : IRequestHandler<GetTagsRequest, GetTagsResponse>
{
    public async Task<GetTagsResponse> Handle(GetTagsRequest request, CancellationToken cancellationToken)
    {
        var availableTags = await availableTagsReader.GetAsync(request.UserId, request.IncludeExternalSources, cancellationToken).ConfigureAwait(false);

        return new GetTagsResponse(availableTags.ServerTags,
            availableTags.Tags.Select(RecentTagModel.Create).ToArray(),
            availableTags.BillableLabel);
    }
}
