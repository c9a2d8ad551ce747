/*
 * Deletes one auto tag from a user's auto tag settings. It reads the settings, removes the auto
 * tag with the requested id, lets the store drop its name from the remaining auto tags, writes the
 * list back and saves. The response gives the deletion and any notes of the rename step, one per
 * line, or an error message.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mcp.Tools.DeleteAutoTag;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.DeleteAutoTag;

/// <summary>
/// Deletes the user's auto tag with the id; the auto tags that apply to its name drop the name, unless another auto
/// tag keeps it.
/// </summary>
public class DeleteAutoTagForMcpRequestHandler(
    ILogger<DeleteAutoTagForMcpRequestHandler> logger,
    AutoTagSettingsStore autoTagSettingsStore) : IRequestHandler<DeleteAutoTagForMcpRequest, DeleteAutoTagForMcpResponse>
{
    public async Task<DeleteAutoTagForMcpResponse> Handle(DeleteAutoTagForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var settings = await autoTagSettingsStore.ReadAsync(request.UserId, cancellationToken).ConfigureAwait(false);
            // Missing settings give an empty list, so the lookup below throws and settings is not
            // null past it.
            var autoTags = settings == null ? [] : AutoTagSettingsStore.GetAutoTags(settings).ToList();
            var deleted = autoTags.FirstOrDefault(a => a.Id == request.AutoTagId)
                          ?? throw new ArgumentException($"There is no auto tag with id '{request.AutoTagId}'.");
            // The auto tag is removed before the rename step, so it is not among the auto tags
            // passed to it.
            autoTags.Remove(deleted);
            // A null new name drops the name rather than renaming it, and the returned notes are
            // added to the response.
            var notes = AutoTagSettingsStore.RenameAppliedAutoTag(autoTags, deleted.Name, null);

            // The list is written into the settings object before that object is saved.
            AutoTagSettingsStore.SetAutoTags(settings!, autoTags);
            await autoTagSettingsStore.SaveAsync(request.UserId, settings!, cancellationToken).ConfigureAwait(false);
            return new DeleteAutoTagForMcpResponse(string.Join(Environment.NewLine, [$"Deleted auto tag '{deleted.Name}'.", .. notes]));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting auto tag");
            return new DeleteAutoTagForMcpResponse(ex.Message);
        }
    }
}
