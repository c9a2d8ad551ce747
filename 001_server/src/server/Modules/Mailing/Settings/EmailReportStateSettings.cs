/*
 * Immutable record holding, for one report identity, the last reported date and last send time for
 * each of four report periods. GetStateKey and IsMatch identify a record by its Id plus an
 * optional recipient id. The getters pick one period's value through a switch, and
 * WithLastReportedDate returns an updated copy instead of changing this one. A period value
 * outside the four handled cases throws ArgumentOutOfRangeException.
 */
using System;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

/// <summary>
/// Every period field defaults to null, so a record built from only an Id has no recorded dates or
/// send times.
/// </summary>
public record EmailReportStateSettings(
  string Id,
  int? PersonalReportRecipientId = null,
  DateOnly? DailyLastReportedDate = null,
  DateTimeSeconds? DailyLastSentUtcTime = null,
  DateOnly? WeeklyLastReportedDate = null,
  DateTimeSeconds? WeeklyLastSentUtcTime = null,
  DateOnly? MonthlyLastReportedDate = null,
  DateTimeSeconds? MonthlyLastSentUtcTime = null,
  DateOnly? YearlyLastReportedDate = null,
  DateTimeSeconds? YearlyLastSentUtcTime = null
)
{
  public EmailReportStateKey GetStateKey() => new(Id, PersonalReportRecipientId);

  /// <summary>
  /// Both parts must match: a null recipient id matches only a key whose recipient id is also null,
  /// because two null nullable ints compare equal.
  /// </summary>
  public bool IsMatch(EmailReportStateKey stateKey)
  {
    if (stateKey.Id != Id)
      return false;

    return stateKey.PersonalReportRecipientId == PersonalReportRecipientId;
  }

  /// <summary>
  /// Annual maps to the Yearly fields.
  /// </summary>
  public DateOnly? GetLastReportedDate(MailReportPeriod period) =>
    period switch
    {
      MailReportPeriod.Daily   => DailyLastReportedDate,
      MailReportPeriod.Weekly  => WeeklyLastReportedDate,
      MailReportPeriod.Monthly => MonthlyLastReportedDate,
      MailReportPeriod.Annual  => YearlyLastReportedDate,
      _                        => throw new ArgumentOutOfRangeException(nameof(period), period, null)
    };

  public DateTimeSeconds? GetLastSentUtcTime(MailReportPeriod period) =>
    period switch
    {
      MailReportPeriod.Daily   => DailyLastSentUtcTime,
      MailReportPeriod.Weekly  => WeeklyLastSentUtcTime,
      MailReportPeriod.Monthly => MonthlyLastSentUtcTime,
      MailReportPeriod.Annual  => YearlyLastSentUtcTime,
      _                        => throw new ArgumentOutOfRangeException(nameof(period), period, null)
    };

  /// <summary>
  /// The date is always replaced, but a null sentUtcTime keeps the stored send time. For example,
  /// Weekly with a null time updates WeeklyLastReportedDate and leaves WeeklyLastSentUtcTime
  /// unchanged. Fields for other periods are copied as they are.
  /// </summary>
  public EmailReportStateSettings WithLastReportedDate(
    MailReportPeriod period,
    DateOnly lastReportedDate,
    DateTimeSeconds? sentUtcTime
  ) => period switch
  {
    MailReportPeriod.Daily => this with
    {
      DailyLastReportedDate = lastReportedDate, DailyLastSentUtcTime = sentUtcTime ?? DailyLastSentUtcTime
    },
    MailReportPeriod.Weekly => this with
    {
      WeeklyLastReportedDate = lastReportedDate, WeeklyLastSentUtcTime = sentUtcTime ?? WeeklyLastSentUtcTime
    },
    MailReportPeriod.Monthly => this with
    {
      MonthlyLastReportedDate = lastReportedDate, MonthlyLastSentUtcTime = sentUtcTime ?? MonthlyLastSentUtcTime
    },
    MailReportPeriod.Annual => this with
    {
      YearlyLastReportedDate = lastReportedDate, YearlyLastSentUtcTime = sentUtcTime ?? YearlyLastSentUtcTime
    },
    _ => throw new ArgumentOutOfRangeException(nameof(period), period, null)
  };
}
