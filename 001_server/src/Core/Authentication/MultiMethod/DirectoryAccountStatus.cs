/*
 * Defines the fixed verdicts for directory accounts, where every verdict except Active has status
 * "blocked" and differs only by reason. FromEnabled maps an enabled flag to a verdict.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Whether a directory account may currently authenticate, and why it may not.
/// </summary>
public record DirectoryAccountVerdict(string Status, string? Reason)
{
    public static DirectoryAccountVerdict Active { get; } = new("active", null);
    /// <summary>
    /// Carries no reason, so record equality tells it apart from Disabled, Expired and NotFound
    /// even though the status is the same.
    /// </summary>
    public static DirectoryAccountVerdict Blocked { get; } = new("blocked", null);
    public static DirectoryAccountVerdict Disabled { get; } = new("blocked", "disabled");
    public static DirectoryAccountVerdict Expired { get; } = new("blocked", "expired");
    public static DirectoryAccountVerdict NotFound { get; } = new("blocked", "notFound");

    /// <summary>
    /// An unknown flag gives null rather than a verdict, leaving the decision to the caller.
    /// </summary>
    public static DirectoryAccountVerdict? FromEnabled(bool? isEnabled)
    {
        return isEnabled switch
        {
            true => Active,
            false => Disabled,
            null => null,
        };
    }
}
