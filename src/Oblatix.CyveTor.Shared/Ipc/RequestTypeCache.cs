using System.Reflection;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Shared.Ipc;

/// <summary>
/// The request types (<see cref="IRequest{TResponse}"/>) of the given assemblies by their class name, the name that
/// clients send. Where two requests share a name, the UI request wins.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types;

    public RequestTypeCache(IEnumerable<Assembly> assemblies)
    {
        _types = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => t is { IsAbstract: false, IsGenericTypeDefinition: false } && GetResponseType(t) != null)
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(t => t.GetCustomAttribute<UiRequestAttribute>(false) == null).First(),
                StringComparer.OrdinalIgnoreCase);
    }

    public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);

    /// <summary>
    /// TResponse of the request type's <see cref="IRequest{TResponse}"/>; null for other types.
    /// </summary>
    public static Type? GetResponseType(Type requestType) =>
        requestType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
            ?.GetGenericArguments()[0];
}
