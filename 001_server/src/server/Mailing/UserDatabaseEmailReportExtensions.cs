/*
 * Resolves email addresses for report recipients. The distinct user ids named by all reports are
 * loaded, skipping archived users and treating a null id list as empty. Users without an email are
 * dropped, which gives a map from user id to email. Next to it comes a set of emails held only by
 * archived users, left empty when multitenancy is enabled.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.Users;
using static Oblatix.CyveTor.Shared.ObjectAssertionExtensions;

namespace Oblatix.CyveTor.Server.Mailing;

public static class UserDatabaseEmailReportExtensions
{
	public static async Task<EmailReportRecipientAddresses> GetRecipientAddressesAsync(
		this IUserDatabase userDatabase, IEnumerable<EmailReportSettings> reports, bool multitenancyEnabled,
		CancellationToken cancellationToken)
	{
		var recipientIds = reports
			.SelectMany(r => r.RecipientIds ?? [])
			.Distinct()
			.ToArray();
		var userQuery = UserDatabaseQuery.All.WithUserIds(recipientIds) with
		{
			IncludeArchived = false
		};
		var recipients = await userDatabase.GetAsync(userQuery, cancellationToken).ConfigureAwait(false);

		var archivedEmails = multitenancyEnabled
			? new HashSet<string>()
			: await GetArchivedUserEmailsAsync(userDatabase, cancellationToken).ConfigureAwait(false);

		return new EmailReportRecipientAddresses(
			recipients
				.Where(u => !String.IsNullOrEmpty(u.Email))
				.ToDictionary(u => u.UserId, u => u.Email.MustNotBeNull()),
			archivedEmails);
	}

	/// <summary>
	/// Returns emails that belong to archived users only, compared case-insensitively. An address
	/// also used by any non-archived user, even in a different case, is left out, and null emails
	/// are skipped.
	/// </summary>
	private static async Task<IReadOnlySet<string>> GetArchivedUserEmailsAsync(
		IUserDatabase userDatabase, CancellationToken cancellationToken)
	{
		var allUsers = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		var activeEmails = allUsers
			.Where(u => u.ActiveStatus != UserActiveStatus.Archived)
			.Select(u => u.Email)
			.OfType<string>()
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		return allUsers
			.Where(u => u.ActiveStatus == UserActiveStatus.Archived)
			.Select(u => u.Email)
			.OfType<string>()
			.Where(e => !activeEmails.Contains(e))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
	}
}
