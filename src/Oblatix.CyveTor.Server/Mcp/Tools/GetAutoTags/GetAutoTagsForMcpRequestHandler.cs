/*
 * Lists a user's auto tags in stored order, restricted to the requested ids and then to the OData
 * filter. A note is added where the store reads no settings or nothing matches, and errors are
 * logged and returned as the note.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTags;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAutoTags;

/// <summary>
/// Lists the user's auto tags with their rules, those with the ids and matching the filter, in the order they apply.
/// </summary>
public class GetAutoTagsForMcpRequestHandler(
    ILogger<GetAutoTagsForMcpRequestHandler> logger,
    AutoTagSettingsStore autoTagSettingsStore) : IRequestHandler<GetAutoTagsForMcpRequest, GetAutoTagsForMcpResponse>
{
    public async Task<GetAutoTagsForMcpResponse> Handle(GetAutoTagsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var settings = await autoTagSettingsStore.ReadAsync(request.UserId, cancellationToken).ConfigureAwait(false);
            if (settings == null)
            {
                return new GetAutoTagsForMcpResponse("The user has no auto tag timeline, so no auto tags.", []);
            }

            // A null or empty id list keeps every auto tag; otherwise an id must equal one of the
            // requested ones. The filter runs after the id restriction and is checked against a
            // type without the rules.
            var autoTags = AutoTagSettingsStore.GetAutoTags(settings)
                .Where(autoTag => request.AutoTagIds is not { Length: > 0 } || request.AutoTagIds.Contains(autoTag.Id))
                .ApplyODataFilter(request.Filter)
                .ToArray();
            return new GetAutoTagsForMcpResponse(autoTags.Length == 0 ? "No auto tags match." : null, autoTags);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting auto tags");
            return new GetAutoTagsForMcpResponse(ex.Message);
        }
    }
}
