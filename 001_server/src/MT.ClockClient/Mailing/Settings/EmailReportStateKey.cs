/*
 * Identifies one report state: a settings id plus an optional personal recipient.
 */
namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportStateKey(
	string Id,
	int? PersonalReportRecipientId);
