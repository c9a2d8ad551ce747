using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Resolves a verified authentication-method identity to a server user, without recording a sign-in.
/// </summary>
public interface IMultiMethodSignInUserResolver
{
    /// <summary>
    /// Resolves the identity to its server user, creating it when needed.
    /// </summary>
    Task<ServerUser> ResolveOrCreateAsync(AuthMethodIdentity identity, CancellationToken cancellationToken = default);
}
