/*
 * Returns a user's whole auto tag settings as one JSON string, or a note where the store reads
 * none for the user. Errors are logged and returned as the note.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Mcp.Tools.ExportAutoTagSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Mcp.Tools.ExportAutoTagSettings;

/// <summary>
/// Gives the user's whole auto tag settings as JSON; none where the user has no auto tag timeline.
/// </summary>
public class ExportAutoTagSettingsForMcpRequestHandler(
    ILogger<ExportAutoTagSettingsForMcpRequestHandler> logger,
    AutoTagSettingsStore autoTagSettingsStore,
    IUserAccessor userAccessor) : IRequestHandler<ExportAutoTagSettingsForMcpRequest, ExportAutoTagSettingsForMcpResponse>
{
    public async Task<ExportAutoTagSettingsForMcpResponse> Handle(ExportAutoTagSettingsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var settings = await autoTagSettingsStore.ReadAsync(request.UserId, cancellationToken).ConfigureAwait(false);
            // The single model names the requested user, or the current user when none is given,
            // and holds the settings serialized to a JSON string.
            return settings == null
                ? new ExportAutoTagSettingsForMcpResponse("The user has no auto tag timeline, so no auto tag settings.")
                : new ExportAutoTagSettingsForMcpResponse(AutoTagSettings: [new AutoTagSettingsModel(request.UserId ?? userAccessor.User.UserId, settings.ToJsonString())]);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error exporting auto tag settings");
            return new ExportAutoTagSettingsForMcpResponse(ex.Message);
        }
    }
}
