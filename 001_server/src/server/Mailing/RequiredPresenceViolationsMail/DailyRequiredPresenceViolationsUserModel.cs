/*
 * Carries a username with its late-arrival and early-leave values as strings.
 */
namespace Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;

public record DailyRequiredPresenceViolationsUserModel(string Username, string ArriveLate, string LeaveEarly);
