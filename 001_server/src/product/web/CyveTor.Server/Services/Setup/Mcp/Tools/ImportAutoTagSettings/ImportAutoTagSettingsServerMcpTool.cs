/*
 * Exposes the auto tag settings import as an MCP tool. It passes the client's request on to the
 * MCP mediator and returns only the result notes, so the parsing, replacing and saving of settings
 * take place behind the mediator.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.ImportAutoTagSettings;
using Oblatix.CyveTor.Shared.Mediator;
using ModelContextProtocol.Server;


namespace Oblatix.CyveTor.Server.Mcp.Tools.ImportAutoTagSettings;

public record ImportAutoTagSettingsServerMcpResponse(
    [Description("Result notes.")]
    string? Notes = null

)
{
    /// <summary>
    /// Copies only Notes from the mediator response.
    /// </summary>
    public static ImportAutoTagSettingsServerMcpResponse CreateFromMediatorResponse(ImportAutoTagSettingsForMcpResponse response)
    {
        return new ImportAutoTagSettingsServerMcpResponse(
            response.Notes
        );
    }
}


[McpServerToolType]
public class ImportAutoTagSettingsServerMcpTool(
    IMcpMediator mcpMediator
)
{
    private readonly IMcpMediator _mcpMediator = mcpMediator;


    /// <summary>
    /// The description tells clients that the json must match the export tool's format and that
    /// this call replaces every auto tag, rule and global setting. It points them to the save and
    /// delete tools for single changes.
    /// </summary>
    [McpServerTool(UseStructuredContent = true)]
    [Description("Imports auto tag settings for current user from a json string and saves them. Replaces existing auto tags, their rules, and global settings. The json format must match the one returned by the export auto tag settings tool. To change single auto tags, use the save and delete auto tag tools instead. Before any action is taken, fetch the auto tags docs to better understand the auto tag structure.")]
    public async Task<ImportAutoTagSettingsServerMcpResponse> ImportAutoTagSettings(
        ImportAutoTagSettingsServerMcpRequest request,
        CancellationToken cancellationToken = default
    )
    {
        // The request builds its mediator request without extra input, whereas the users tool
        // first resolves a user filter.
        var mediatorRequest = request.CreateMediatorRequest();
        var response = await _mcpMediator.SendAsync(
            mediatorRequest,
            cancellationToken
        );
        return ImportAutoTagSettingsServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
