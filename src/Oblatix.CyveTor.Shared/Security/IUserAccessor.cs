using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Security;

/// <summary>
/// The user of the current context.
/// </summary>
public interface IUserAccessor
{
    /// <summary>
    /// The user; throws where the context has none.
    /// </summary>
    ServerUser User { get; }

    bool HasValue { get; }

    /// <summary>
    /// The sign-in method the user signed in with, where known.
    /// </summary>
    ServerUserAuthMethod? SignedInAuthMethod { get; }
}
