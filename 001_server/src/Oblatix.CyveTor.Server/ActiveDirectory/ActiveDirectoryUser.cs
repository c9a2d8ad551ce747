/*
 * An Active Directory user: SID, display name and sign-in username.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryUser(string Sid, string Name, string Username);
