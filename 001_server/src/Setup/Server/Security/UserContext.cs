/*
 * Carries one scope's identity: an optional user, its authorization token, settings scopes and the
 * auth method used to sign in.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public record UserContext(
    ServerUser? User,
    AuthorizationToken AuthorizationToken,
    SettingsScope[] SettingsScopes,
    ServerUserAuthMethod? SignedInAuthMethod = null
);
