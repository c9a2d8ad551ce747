using System.Net.Mail;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Checks e-mail addresses that users enter.
/// </summary>
public static class EmailAddressHelper
{
    /// <summary>
    /// Whether the text is a plain e-mail address (no display name, no surrounding spaces).
    /// </summary>
    public static bool IsValid(string? email) => MailAddress.TryCreate(email, out var address) && address.Address == email;
}
