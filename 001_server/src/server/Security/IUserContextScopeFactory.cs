/*
 * Declares disposable scopes that set the user context: a given context, system, a user with
 * listed operations, or none.
 */
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
    IDisposable CreateSystem();
    IDisposable CreateWithPermissions(ServerUser user, Operation[] operations);
    IDisposable CreateWithNoPermissions(ServerUser user);
}
