/*
 * Exposes one screenshot image as an MCP tool. The request's environment id and sequence are
 * wrapped in a mediator request and sent through the MCP mediator. A factory then turns the
 * mediator response into a protocol call result.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetScreenshotImage;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetScreenshotImage;

public record GetScreenshotImageServerMcpRequest(
  [Description("Id of the environment to read screenshots from.")]
  string EnvironmentId,

  [Description("Sequence of the screenshot to return.")]
  long Sequence
)
{
  public GetScreenshotImageForMcpRequest CreateMediatorRequest()
  {
    // Arguments are positional and in the reverse order of this record, Sequence before
    // EnvironmentId, so swapping them would mix up the two values.
    return new GetScreenshotImageForMcpRequest(Sequence, EnvironmentId);
  }
}

[McpServerToolType]
public class GetScreenshotImageServerMcpTool
{
  private readonly IMcpMediator _mcpMediator;

  public GetScreenshotImageServerMcpTool(IMcpMediator mcpMediator)
  {
    _mcpMediator = mcpMediator;
  }

  /// <summary>
  /// Destructive = false tells MCP clients that calling this tool does not change state.
  /// </summary>
  [
    McpServerTool(Destructive = false),
    Description(
      "Returns a single captured screenshot image for the specified environment and sequence. Use the get screenshots tool to obtain the sequence of the screenshot to return.")]
  public async Task<ModelContextProtocol.Protocol.CallToolResult> GetScreenshotImage(GetScreenshotImageServerMcpRequest request,
      CancellationToken cancellationToken = default)
  {
    var mcpMediatorRequest = request.CreateMediatorRequest();

    var response = await _mcpMediator.SendAsync(mcpMediatorRequest, cancellationToken);

    // Returns the protocol CallToolResult built by the factory rather than a response record, so
    // the result's content is shaped entirely there.
    return GetScreenshotImageCallToolResultFactory.Create(response);
  }
}
