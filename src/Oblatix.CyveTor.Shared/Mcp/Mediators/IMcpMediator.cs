using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Mediators;

/// <summary>
/// Sends the mediator requests of MCP tools to their handlers.
/// </summary>
public interface IMcpMediator
{
    Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default);
}
