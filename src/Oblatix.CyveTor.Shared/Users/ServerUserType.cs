namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The values of <see cref="ServerUser.UserType"/>.
/// </summary>
public static class ServerUserType
{
    public const string MultiMethod = "MultiMethod";
}
