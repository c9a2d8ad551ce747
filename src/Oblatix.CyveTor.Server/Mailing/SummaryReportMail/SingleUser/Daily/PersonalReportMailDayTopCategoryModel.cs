namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

/// <summary>
/// The category a user spent the most time in on a day, as the personal daily report mail shows it.
/// </summary>
public record PersonalReportMailDayTopCategoryModel(string Name, string? Color, TimeSpan Duration);
