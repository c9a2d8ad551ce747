namespace Oblatix.CyveTor.Shared.Security;

/// <summary>
/// An operation on resources of one type (e.g. teams), for which a token lists the resource ids it is allowed on.
/// </summary>
public sealed record ResourceTypeOperation(ResourceType ResourceType, Operation Operation);
