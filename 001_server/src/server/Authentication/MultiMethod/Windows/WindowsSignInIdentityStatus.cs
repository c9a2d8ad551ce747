/*
 * Lists Windows identity outcomes, separating a needed challenge from an invalid identity.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public enum WindowsSignInIdentityStatus
{
    Succeeded,

    Unavailable,

    ChallengeRequired,

    InvalidIdentity
}
