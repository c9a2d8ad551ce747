using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Records a successful sign-in with an explicit auth method.
/// Unlike <see cref="IMultiMethodSignInService"/>, the caller already knows which method authenticated
/// the user, so nothing is re-verified here.
/// </summary>
public interface IMultiMethodSignInRecorder
{
    /// <summary>
    /// Updates the user's last-authentication metadata for the given user, method and key.
    /// </summary>
    /// <returns>The full, fresh user row.</returns>
    Task<ServerUser> RecordSuccessfulSignInAsync(int userId, string methodType, string externalKey, CancellationToken cancellationToken);
}
