/*
 * Parses the imported JSON, then gives each auto tag that lacks an id a new GUID and each one that
 * lacks a creation time the current UTC time from the TimeProvider. It checks that the ids are
 * unique, writes the tags back into the parsed settings, and saves the whole object for the user.
 * Failures are logged and returned as the response message, and nothing is saved.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mcp.Tools.ImportAutoTagSettings;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.ImportAutoTagSettings;

/// <summary>
/// Replaces the user's auto tag settings with the JSON ones (as exported), giving the auto tags without an id or
/// creation time one.
/// </summary>
public class ImportAutoTagSettingsForMcpRequestHandler(
    ILogger<ImportAutoTagSettingsForMcpRequestHandler> logger,
    AutoTagSettingsStore autoTagSettingsStore,
    TimeProvider timeProvider) : IRequestHandler<ImportAutoTagSettingsForMcpRequest, ImportAutoTagSettingsForMcpResponse>
{
    public async Task<ImportAutoTagSettingsForMcpResponse> Handle(ImportAutoTagSettingsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var settings = AutoTagSettingsStore.Parse(request.AutoTagSettings);
            var autoTags = AutoTagSettingsStore.GetAutoTags(settings)
                .Select(autoTag => autoTag with
                {
                    Id = string.IsNullOrWhiteSpace(autoTag.Id) ? Guid.NewGuid().ToString() : autoTag.Id,
                    CreatedUtc = autoTag.CreatedUtc ?? timeProvider.GetUtcNow().UtcDateTime
                })
                .ToArray();
            // The check runs after missing ids are filled, so new GUIDs cannot clash. Two imported
            // tags carrying the same id fail the whole import before saving, and ids that differ
            // only in case count as distinct.
            if (autoTags.DistinctBy(autoTag => autoTag.Id).Count() < autoTags.Length)
            {
                throw new ArgumentException("Auto tag ids must be unique.");
            }

            // The filled tags go back into the parsed settings, so the rest of the imported JSON
            // is saved alongside them.
            AutoTagSettingsStore.SetAutoTags(settings, autoTags);
            await autoTagSettingsStore.SaveAsync(request.UserId, settings, cancellationToken).ConfigureAwait(false);
            return new ImportAutoTagSettingsForMcpResponse($"Imported {autoTags.Length} auto tags with the global settings.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error importing auto tag settings");
            return new ImportAutoTagSettingsForMcpResponse(ex.Message);
        }
    }
}
