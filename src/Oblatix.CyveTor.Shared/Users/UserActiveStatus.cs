namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The values of <see cref="ServerUser.ActiveStatus"/>. An archived user may sign in and administer, but the server
/// takes no data from their trackers and they do not count against the licence; a disabled user may not sign in.
/// </summary>
public static class UserActiveStatus
{
    public const int Active = 0;

    /// <summary>
    /// A password user who has not activated the account yet.
    /// </summary>
    public const int Inactive = 1;

    /// <summary>
    /// A password user who must set a new password.
    /// </summary>
    public const int Forced = 2;

    public const int Archived = 3;
    public const int Disabled = 4;
}
