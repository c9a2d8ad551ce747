/*
 * An Active Directory group: its SID, its name, and its member users when they are loaded.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);
