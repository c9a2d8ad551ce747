/*
 * Exposes a read-only MCP tool that returns the current user's auto tag settings as one JSON
 * string. The tool builds an argument-free mediator request, sends it through the injected
 * mediator with the caller's cancellation token, and flattens the reply into notes plus a single
 * settings string.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.ExportAutoTagSettings;
using ModelContextProtocol.Server;
using System.Linq;

namespace Oblatix.CyveTor.Server.Mcp.Tools.ExportAutoTagSettings;

public record ExportAutoTagSettingsServerMcpRequest
{
    public ExportAutoTagSettingsForMcpRequest CreateMediatorRequest() => new();
}

public record ExportAutoTagSettingsServerMcpResponse(
    [property: Description("Result notes.")]
        string? Notes = null,
    [property: Description("Auto tag settings as a JSON-serialized string. Null when the user has no auto tag timeline.")]
        string? AutoTagSettings = null)
{
    public static ExportAutoTagSettingsServerMcpResponse CreateFromMediatorResponse(ExportAutoTagSettingsForMcpResponse response) => new(
        Notes: response.Notes,
        AutoTagSettings: response.AutoTagSettings?.Single().Settings);
}

[McpServerToolType]
public class ExportAutoTagSettingsServerMcpTool(
    IMcpMediator mcpMediator)
{
    /// <summary>
    /// Destructive = false advertises the tool as non-destructive to MCP clients.
    /// </summary>
    [McpServerTool(UseStructuredContent = true, Destructive = false)]
    [Description("Returns auto tag settings for current user as a JSON-serialized string. Includes the user's auto tags, their rules, and global settings. To read single auto tags, use the get auto tags tool instead. Before any action is taken, fetch the auto tags docs to better understand the auto tag structure.")]
    public async Task<ExportAutoTagSettingsServerMcpResponse> ExportAutoTagSettings(
        ExportAutoTagSettingsServerMcpRequest request,
        CancellationToken cancellationToken = default)
    {
        var mediatorRequest = request.CreateMediatorRequest();
        var response = await mcpMediator.SendAsync(mediatorRequest, cancellationToken);
        return ExportAutoTagSettingsServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
