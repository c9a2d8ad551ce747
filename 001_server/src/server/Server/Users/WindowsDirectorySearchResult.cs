/*
 * Result of a Windows directory account search, with availability.
 */
namespace Oblatix.CyveTor.Server.Users;

public record WindowsDirectorySearchResult(
    bool Available,
    WindowsDirectoryAccount[] Accounts,
    string? UnavailableReason
)
{
}
