namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;

/// <summary>
/// CreatePassword is 0, so an unassigned value means a first password, not an invitation.
/// </summary>
public enum SetPasswordType
{
    /// <summary>
    /// The normal first password of a local user.
    /// </summary>
    CreatePassword,

    /// <summary>
    /// A new password for a user who already has one.
    /// </summary>
    ResetPassword,

    /// <summary>
    /// The first password of a user created by the administrator with
    /// the invitation. The current password is not asked for.
    /// </summary>
    Invitation
}
