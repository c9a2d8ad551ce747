/*
 * Wraps the settings JSON text from an MCP client into the shared mediator request, passing null
 * as that request's second argument.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools.ImportAutoTagSettings;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.ImportAutoTagSettings;

public record ImportAutoTagSettingsServerMcpRequest(
    [Description("Auto tag settings as a json string, in the format returned by the export auto tag settings tool.")] string AutoTagSettings)
{
    public ImportAutoTagSettingsForMcpRequest CreateMediatorRequest()
        => new(AutoTagSettings, null);
}
