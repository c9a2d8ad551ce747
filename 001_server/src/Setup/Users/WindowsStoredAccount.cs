/*
 * Immutable record pairing a Windows account's security identifier with its user name.
 */
namespace Oblatix.CyveTor.Server.Users;

public sealed record WindowsStoredAccount(string SecurityIdentifier, string Username);
