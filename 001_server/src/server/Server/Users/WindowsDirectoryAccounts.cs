/*
 * Record describing a Windows directory account and its status.
 */
namespace Oblatix.CyveTor.Server.Users;

public record WindowsDirectoryAccount(
    string SecurityId,
    string Username,
    string? DisplayName,
    string? Email,
    bool IsLocal,
    bool? IsEnabled
)
{
}
