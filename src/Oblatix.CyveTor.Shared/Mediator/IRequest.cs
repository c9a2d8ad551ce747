namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// A request that its <see cref="IRequestHandler{TRequest,TResponse}"/> answers with a TResponse.
/// </summary>
public interface IRequest<TResponse>
{
}
