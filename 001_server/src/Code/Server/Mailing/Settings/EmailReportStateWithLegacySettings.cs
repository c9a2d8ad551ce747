/*
 * Converts email report send state between the stored settings form, which keeps send times in
 * UTC, and a form that also holds weekly, monthly and yearly last-sent times as local times in a
 * zone the caller gives. Create fills both the local and the UTC fields from the settings, and
 * ToSettings writes them back. Daily state has no local field, so it passes through unchanged in
 * both directions. A round trip returns the original UTC times, because ToSettings prefers the
 * copied UTC fields.
 */
using System;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

public record EmailReportStateWithLegacySettings(
    string Id,
    int?   RecipientId        = null,
    DateTime?            WeeklyLastSent      = null,
    DateTime?            MonthlyLastSent     = null,
    DateTime?            YearlyLastSent      = null,
    DateOnly?            DailyLastReportedDate   = null,
    DateTimeSeconds?     DailyLastSentUtcTime    = null,
    DateOnly?            WeeklyLastReportedDate  = null,
    DateTimeSeconds?     WeeklyLastSentUtcTime   = null,
    DateOnly?            MonthlyLastReportedDate = null,
    DateTimeSeconds?     MonthlyLastSentUtcTime  = null,
    DateOnly?            YearlyLastReportedDate  = null,
    DateTimeSeconds?     YearlyLastSentUtcTime   = null)
{
    /// <summary>
    /// The settings' PersonalReportRecipientId becomes RecipientId, and each local time is derived
    /// from its UTC field, so a null UTC time gives a null local time.
    /// </summary>
    public static EmailReportStateWithLegacySettings Create(EmailReportStateSettings settings, TimeZoneInfo timeZone) =>
        new(settings.Id,
            settings.PersonalReportRecipientId,
            ToLocalTime(settings.WeeklyLastSentUtcTime, timeZone),
            ToLocalTime(settings.MonthlyLastSentUtcTime, timeZone),
            ToLocalTime(settings.YearlyLastSentUtcTime, timeZone),
            settings.DailyLastReportedDate,
            settings.DailyLastSentUtcTime,
            settings.WeeklyLastReportedDate,
            settings.WeeklyLastSentUtcTime,
            settings.MonthlyLastReportedDate,
            settings.MonthlyLastSentUtcTime,
            settings.YearlyLastReportedDate,
            settings.YearlyLastSentUtcTime);

    /// <summary>
    /// The ?? fallback only matters when a UTC field is null and its local field is set; when both
    /// are set, the UTC value wins and the local one is ignored.
    /// </summary>
    public EmailReportStateSettings ToSettings(TimeZoneInfo timeZone) =>
        new(
            Id,
            RecipientId,
            DailyLastReportedDate,
            DailyLastSentUtcTime,
            WeeklyLastReportedDate,
            WeeklyLastSentUtcTime ?? ToUtcTime(WeeklyLastSent, timeZone),
            MonthlyLastReportedDate,
            MonthlyLastSentUtcTime ?? ToUtcTime(MonthlyLastSent, timeZone),
            YearlyLastReportedDate,
            YearlyLastSentUtcTime ?? ToUtcTime(YearlyLastSent, timeZone));

    private static DateTime? ToLocalTime(DateTimeSeconds? utcTime, TimeZoneInfo timeZone) =>
        utcTime == null
            ? null
            : TimeZoneInfo.ConvertTimeFromUtc((DateTime)utcTime.Value, timeZone);

    /// <summary>
    /// ConvertTimeToUtc throws for a local time that falls in the zone's daylight-saving gap,
    /// because that time is invalid.
    /// </summary>
    private static DateTimeSeconds? ToUtcTime(DateTime? localTime, TimeZoneInfo timeZone) =>
        localTime == null
            ? null
            : (DateTimeSeconds)TimeZoneInfo.ConvertTimeToUtc(localTime.Value, timeZone);
}
