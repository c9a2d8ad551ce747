/*
 * Holds one email report configuration and derives from it the addresses to send to, the state
 * keys to track and the selected periods. State keys for personal reports carry a user id, which
 * matches the personal id parameter GetRecipients takes.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportSettings(
	string Id,
	string RecipientType,
	int? TeamId,
	int? UserId,
	bool IsDailySelected,
	bool IsWeeklySelected,
	bool IsMonthlySelected,
	bool IsYearlySelected,
	string[] Recipients,
	int[] RecipientIds,
	string MailReportType,
	int OvertimeThreshold,
	DateTimeSeconds? UpdatedUtcTime)
{
	/// <summary>
	/// Without a personal id, addresses for RecipientIds found in the lookup come first, then
	/// Recipients minus archived emails; an address in both lists is yielded twice.
	/// </summary>
	public IEnumerable<string> GetRecipients(int? personalReportRecipientId,  EmailReportRecipientAddresses addresses)
	{
		if (personalReportRecipientId != null)
		{
			// PersonalEmailReport must be routed to one user only.
			if (addresses.EmailByUserId.TryGetValue(personalReportRecipientId.Value, out var email))
				yield return email;
			// Stops even when the id has no address, yielding nothing rather than falling back to
			// the shared lists.
			yield break;
		}

		if (RecipientIds != null)
		{
			foreach (var recipientUserId in RecipientIds)
			{
				if (addresses.EmailByUserId.TryGetValue(recipientUserId, out var email))
					yield return email;
			}
		}

		foreach (var recipient in Recipients)
		{
			if (!addresses.ArchivedUserEmails.Contains(recipient))
				yield return recipient;
		}
	}

	public IEnumerable<EmailReportStateKey> GetStateKeys()
	{
		if (RecipientType != EmailReportRecipientTypeFormatter.PersonalEmailReportRecipientType)
			return [new EmailReportStateKey(Id, null)];

		// Ids [3, 7] give keys (Id, 3) and (Id, 7); null RecipientIds gives no keys.
		return RecipientIds?.Select(recipientUserId => new EmailReportStateKey(Id, recipientUserId)) ?? [];
	}

	/// <summary>
	/// Periods come out in fixed order: daily, weekly, monthly, annual.
	/// </summary>
	public IEnumerable<MailReportPeriod> GetSelectedPeriods()
	{
		if (IsDailySelected)
			yield return MailReportPeriod.Daily;
		if (IsWeeklySelected)
			yield return MailReportPeriod.Weekly;
		if (IsMonthlySelected)
			yield return MailReportPeriod.Monthly;
		if (IsYearlySelected)
			yield return MailReportPeriod.Annual;
	}
}
