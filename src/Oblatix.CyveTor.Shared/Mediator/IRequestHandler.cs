/*
 * Answers one request type asynchronously; RegisterRequestHandlers registers each implementation
 * once per lifetime scope.
 */
namespace Oblatix.CyveTor.Shared.Mediator;

public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
