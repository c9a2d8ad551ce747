/*
 * Enforces that the signed-in user cannot strip their own administrator role. Each check first
 * resolves the current user through the shared user accessor and returns quietly when there is
 * none or when the target is someone else. Otherwise it reads administrator membership, either
 * from the server role database or from a member list the caller supplies. If the user still holds
 * the role, it throws an ArgumentValidationException with the own-administrator-role error code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Configuration;
using Oblatix.CyveTor.Server.Extensions;
using Oblatix.CyveTor.Server.Licence;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Security.ServerRoles
{
    public class AdministratorRoleGuard
    {
        private const string OwnAdministratorRoleMessage = "You cannot remove your own administrator role.";

        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly IUserAccessor _userAccessor;

        public AdministratorRoleGuard(ServerRoleDatabase serverRoleDatabase, IUserAccessor userAccessor)
        {
            _serverRoleDatabase = serverRoleDatabase;
            _userAccessor = userAccessor;
        }

        public async Task AssertNotRemovingOwnAdministratorRoleAsync(int userId, CancellationToken cancellationToken)
        {
            if (!IsCurrentUser(userId))
                return;

            // Membership is read as it stands now, so the check passes when the current user is
            // not already an administrator.
            var administratorIds = await _serverRoleDatabase.GetServerRoleMembersAsync(ServerRole.Administrator.ServerRoleKey, cancellationToken).ConfigureAwait(false);
            if (administratorIds.Contains(userId))
                throw new ArgumentValidationException(OwnAdministratorRoleMessage, ServerRoleErrorCodes.OwnAdministratorRole);
        }

        public void AssertNotRemovingOwnAdministratorRole(int userId, IEnumerable<ServerRoleMember> members)
        {
            if (!IsCurrentUser(userId))
                return;

            // Role keys compare by value, so a freshly built administrator key matches the keys on
            // the supplied members.
            var hasAdministratorRole = members.Any(m => m.MemberId == userId && m.ResourceRoleKey.Equals(ServerRole.Administrator.ServerRoleKey));
            if (hasAdministratorRole)
                throw new ArgumentValidationException(OwnAdministratorRoleMessage, ServerRoleErrorCodes.OwnAdministratorRole);
        }

        public async Task AssertKeepsOwnAdministratorRoleAsync(int[] administratorIds, CancellationToken cancellationToken)
        {
            // Example: current user 7 with proposed administrators [3, 5] goes on to the database
            // check and throws if 7 is an administrator today; with [3, 7] it returns at once.
            if (!_userAccessor.HasValue || administratorIds.Contains(_userAccessor.User.UserId))
                return;

            await AssertNotRemovingOwnAdministratorRoleAsync(_userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        }

        private bool IsCurrentUser(int userId)
        {
            return _userAccessor.HasValue && _userAccessor.User.UserId == userId;
        }
    }
}
