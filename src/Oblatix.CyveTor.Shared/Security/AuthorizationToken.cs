using System.Globalization;
using System.Security;

namespace Oblatix.CyveTor.Shared.Security;

/// <summary>
/// What the current user may do: operations on resources (the server, teams), and for operations on a resource type
/// the ids of the resources they are allowed on.
/// </summary>
public sealed class AuthorizationToken
{
    private readonly IDictionary<ResourceKey, IReadOnlySet<Operation>> _operationsByResource;
    private readonly IDictionary<ResourceTypeOperation, IReadOnlySet<string>> _resourceIdsByTypeOperation;
    private readonly bool _everything;

    public AuthorizationToken(IDictionary<ResourceKey, IReadOnlySet<Operation>> operationsByResource,
        IDictionary<ResourceTypeOperation, IReadOnlySet<string>> resourceIdsByTypeOperation)
        : this(operationsByResource, resourceIdsByTypeOperation, false)
    {
    }

    private AuthorizationToken(IDictionary<ResourceKey, IReadOnlySet<Operation>> operationsByResource,
        IDictionary<ResourceTypeOperation, IReadOnlySet<string>> resourceIdsByTypeOperation, bool everything)
    {
        _operationsByResource = operationsByResource;
        _resourceIdsByTypeOperation = resourceIdsByTypeOperation;
        _everything = everything;
    }

    /// <summary>
    /// Allows nothing (no user).
    /// </summary>
    public static AuthorizationToken Nothing { get; } = new(new Dictionary<ResourceKey, IReadOnlySet<Operation>>(),
        new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>());

    /// <summary>
    /// Allows everything: the system itself, never a user.
    /// </summary>
    public static AuthorizationToken Everything { get; } = new(new Dictionary<ResourceKey, IReadOnlySet<Operation>>(),
        new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>(), true);

    /// <summary>
    /// Whether the operation is allowed on the server.
    /// </summary>
    public bool IsAuthorized(Operation operation) =>
        _everything || (_operationsByResource.TryGetValue(ResourceKey.Server, out var operations) && operations.Contains(operation));

    /// <summary>
    /// The teams on which the operation is allowed.
    /// </summary>
    public IReadOnlySet<int> GetAuthorizedTeamIds(Operation operation) =>
        (_resourceIdsByTypeOperation.TryGetValue(new ResourceTypeOperation(ResourceType.Team, operation), out var teamIds) ? teamIds : new HashSet<string>())
        .Select(id => int.Parse(id, CultureInfo.InvariantCulture)).ToHashSet();

    /// <summary>
    /// Throws a <see cref="SecurityException"/> where the operation is not allowed on the server.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new SecurityException($"Operation {operation} is not allowed.");
        }
    }
}
