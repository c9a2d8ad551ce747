/*
 * Declares adding an administrator by username and password, optionally updating an existing user
 * and logging to console.
 */
using Oblatix.CyveTor.Server.Security.SecurityTypes;

namespace Oblatix.CyveTor.Server.Security;

public interface ISecurityService
{
    Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, bool updateUserIfExists, bool logToConsole, CancellationToken cancellationToken);
}
