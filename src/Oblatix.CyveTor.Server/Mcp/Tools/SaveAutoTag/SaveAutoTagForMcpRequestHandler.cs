using System.Text.Json.Nodes;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveAutoTag;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveAutoTag;

/// <summary>
/// Replaces the user's auto tag with the id, or adds one sent without an id at the end, giving it an id and creation
/// time where it has none. A renamed auto tag takes its old name along in the auto tags that apply to it, unless
/// another auto tag keeps the name.
/// </summary>
public class SaveAutoTagForMcpRequestHandler(
    ILogger<SaveAutoTagForMcpRequestHandler> logger,
    AutoTagSettingsStore autoTagSettingsStore,
    TimeProvider timeProvider) : IRequestHandler<SaveAutoTagForMcpRequest, SaveAutoTagForMcpResponse>
{
    public async Task<SaveAutoTagForMcpResponse> Handle(SaveAutoTagForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            AutoTagSettingsStore.AssertValid(request.AutoTag);
            var settings = await autoTagSettingsStore.ReadAsync(request.UserId, cancellationToken).ConfigureAwait(false) ?? new JsonObject();
            var autoTags = AutoTagSettingsStore.GetAutoTags(settings).ToList();
            var autoTag = request.AutoTag with
            {
                Id = string.IsNullOrWhiteSpace(request.AutoTag.Id) ? Guid.NewGuid().ToString() : request.AutoTag.Id,
                CreatedUtc = request.AutoTag.CreatedUtc ?? timeProvider.GetUtcNow().UtcDateTime
            };

            string[] notes = [];
            var index = autoTags.FindIndex(a => a.Id == autoTag.Id);
            if (index >= 0)
            {
                var oldName = autoTags[index].Name;
                autoTags[index] = autoTag;
                notes = AutoTagSettingsStore.RenameAppliedAutoTag(autoTags, oldName, autoTag.Name);
            }
            else if (string.IsNullOrWhiteSpace(request.AutoTag.Id))
            {
                autoTags.Add(autoTag);
            }
            else
            {
                throw new ArgumentException($"There is no auto tag with id '{request.AutoTag.Id}'; leave the id out to add one.");
            }

            AutoTagSettingsStore.SetAutoTags(settings, autoTags);
            await autoTagSettingsStore.SaveAsync(request.UserId, settings, cancellationToken).ConfigureAwait(false);
            return new SaveAutoTagForMcpResponse(string.Join(Environment.NewLine, [$"Saved auto tag '{autoTag.Name}'.", .. notes]), autoTag);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving auto tag");
            return new SaveAutoTagForMcpResponse(ex.Message);
        }
    }
}
