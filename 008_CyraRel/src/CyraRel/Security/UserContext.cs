/*
 * Builds a UserContext for a server user by wrapping the user for authorization, asking the
 * authorization reader for a token, and pairing that token with the user's settings scope.
 * Requests pass the signed-in authentication method through, while the overload taking a plain
 * user passes null for it.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Abstractions;
using Oblatix.CyveTor.Server.Configuration;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Users.GroupMembers;
using Oblatix.CyveTor.Server.Users.Groups;

namespace Oblatix.CyveTor.Server.Security
{
    public class UserContextFactory
    {
        private readonly AuthorizationReader _authorizationReader;

        public UserContextFactory(AuthorizationReader authorizationReader)
        {
            _authorizationReader = authorizationReader;
        }

        public Task<UserContext> CreateAsync(ResolvedRequestUser requestUser, CancellationToken cancellationToken = default(CancellationToken))
        {
            return CreateAsync(requestUser.User, requestUser.SignedInAuthMethod, cancellationToken);
        }

        public Task<UserContext> CreateAsync(ServerUser user, CancellationToken cancellationToken = default(CancellationToken))
        {
            return CreateAsync(user, null, cancellationToken);
        }

        private async Task<UserContext> CreateAsync(ServerUser user, ServerUserAuthMethod signedInAuthMethod, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The profiling scope stays open across the awaited token lookup and closes when the
            // context is returned or an exception leaves the block.
            using (Profiler.Task("UserContextAccessor.CreateAsync"))
            {
                var authorizationUser = AuthorizationUser.Create(user);

                var authorizationToken = await _authorizationReader.CreateAuthorizationTokenAsync(authorizationUser, cancellationToken).ConfigureAwait(false);

                // The settings scope is derived from the user's id alone, not from the
                // authorization token.
                var settingsScopes = SettingsScopes.User(user.UserId);
                return new UserContext(user, authorizationToken, settingsScopes, signedInAuthMethod);
            }
        }
    }
}
