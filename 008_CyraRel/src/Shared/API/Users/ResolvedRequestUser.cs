using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Represents a resolved user for a request, including which authentication method
/// was used to sign in, when that is known.
/// </summary>
/// <param name="User">The resolved user record.</param>
/// <param name="SignedInAuthMethod">The authentication method the user is signed in with, if known.</param>
public sealed record ResolvedRequestUser(ServerUser User, ServerUserAuthMethod? SignedInAuthMethod = null);
