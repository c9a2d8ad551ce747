using System.Globalization;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// Makes the mail of a timesheet email report: the report's name as subject, the days it covers (in the date format
/// of the settings), when it was made (in the time zone of the settings) and the timesheet attached, or a line that
/// there was no time to report.
/// </summary>
public class TimesheetMailFactory(GlobalAppSettings globalAppSettings, TranslationCache translationCache, MailGenerator mailGenerator)
{
    public async Task<Mail> Create(string[] recipients, string name, TimesheetDateRangeType dateRangeType, Attachment? attachment,
        Interval<DateOnly> interval, DateTime utcNow, CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var dateFormat = snapshot.GetDisplayDateFormat() ?? "yyyy-MM-dd";
        var last = interval.End.AddDays(-1);
        var days = interval.Start == last
            ? interval.Start.ToString(dateFormat, CultureInfo.InvariantCulture)
            : $"{interval.Start.ToString(dateFormat, CultureInfo.InvariantCulture)} – {last.ToString(dateFormat, CultureInfo.InvariantCulture)}";
        var text = attachment is null
            ? Translate(translation, "timesheetEmail.noData", "There is no time to report for these days.")
            : Translate(translation, "timesheetEmail.attached", "The timesheet is attached.");
        var created = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), snapshot.GetTimeZoneInfoOrLocal());
        var content = new TimesheetReportMailTemplateViewModel($"{name}: {days}",
            $"{text} ({created.ToString(dateFormat + " HH:mm", CultureInfo.InvariantCulture)})");
        var attachments = MailAttachmentHelper.GetTemplateImages().Concat(attachment is null ? [] : [attachment]).ToArray();
        return mailGenerator.GenerateMailMessages(snapshot.GetFromMailAddress(), recipients, new TimesheetReportMail(name, content, attachments));
    }

    private static string Translate(ITranslation translation, string key, string english) =>
        translation.Translate(key) is var text && text != key ? text : english;
}
