namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Flags of a Windows account's userAccountControl attribute.
/// </summary>
[Flags]
public enum UserAccountControl
{
    ACCOUNTDISABLE = 0x0002
}
