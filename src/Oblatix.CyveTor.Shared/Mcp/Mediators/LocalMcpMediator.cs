using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Mediators;

/// <summary>
/// Answers MCP mediator requests in process with the request's handler from the current lifetime scope.
/// </summary>
public class LocalMcpMediator(ILifetimeScope scope) : IMcpMediator
{
    public Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(request.GetType(), typeof(TResponse));
        var handler = scope.Resolve(handlerType);
        return (Task<TResponse>)handlerType.GetMethod(nameof(IRequestHandler<IRequest<TResponse>, TResponse>.Handle))!
            .Invoke(handler, BindingFlags.DoNotWrapExceptions, null, [request, cancellationToken], null)!;
    }
}
