/*
 * Pairs a server user with a flag telling whether an existing user was found.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public class GetOrCreateUserResult
{
    public ServerUser ServerUser { get; }
    public bool ExistingUserFound { get; }

    public GetOrCreateUserResult(ServerUser serverUser, bool existingUserFound)
    {
        ServerUser = serverUser;
        ExistingUserFound = existingUserFound;
    }
}
