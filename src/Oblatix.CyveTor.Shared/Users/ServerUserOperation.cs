namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// What an administrator can do to a user in its state (sent to the web client by name).
/// </summary>
public enum ServerUserOperation
{
    ResetPassword,
    Activate,
    ChangeEmail,
    UserDetailsFromAD,
    SetPrimaryTeam,
    Unarchive,
    Archive,
    Rename,
    Delete
}
