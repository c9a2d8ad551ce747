using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The provider-neutral path from authenticated provider identity to a server user.
/// </summary>
public interface IMultiMethodSignInService
{
    /// <summary>
    /// Unlike IMultiMethodSignInRecorder, this path does not trust the caller about which method
    /// authenticated the user.
    /// </summary>
    Task<ServerUser> SignInAsync(AuthMethodIdentity identity, CancellationToken cancellationToken = default);
}
