namespace Oblatix.CyveTor.Server.Mailing.Settings;

/// <summary>
/// Where email reports go: the address of each recipient user that has one, and the addresses of archived users,
/// which are left out where they are given as plain addresses.
/// </summary>
public record EmailReportRecipientAddresses(
    IReadOnlyDictionary<int, string> EmailByUserId,
    IReadOnlySet<string> ArchivedUserEmails);
