/*
 * Sends due scheduled timesheet report emails for every user and records when each report was last
 * sent. For each user a user context scope is opened, and that user's settings, report definitions
 * and send states are read inside it. Each report is built into a TimesheetEmail, rendered to a
 * temporary file, mailed and then its state is committed. Errors are handled per report, so one
 * failing report does not stop the others.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public class TimesheetReportEmailSender(
	TimesheetReportFileGenerator timesheetReportFileGenerator,
	TimesheetMailFactory timesheetMailFactory,
	Mailing.IMailSender mailSender,
	GlobalAppSettings globalAppSettings,
	IUserDatabase userDatabase,
	ILogger<TimesheetReportEmailSender> logger,
	UserContextFactory userContextFactory,
	IUserContextScopeFactory userContextScopeFactory,
	TranslationCache translationCache,
	TimeProvider timeProvider)
{
	private readonly TimesheetReportFileGenerator _timesheetReportFileGenerator = timesheetReportFileGenerator;
	private readonly TimesheetMailFactory _timesheetMailFactory = timesheetMailFactory;
	private readonly ILogger<TimesheetReportEmailSender> _logger = logger;
	private readonly UserContextFactory _userContextFactory = userContextFactory;
	private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	private readonly Mailing.IMailSender _mailSender = mailSender;
	private readonly IUserDatabase _userDatabase = userDatabase;
	private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
	private readonly TranslationCache _translationCache = translationCache;
	private readonly TimeProvider _timeProvider = timeProvider;

	public async Task SendScheduledReportsAsync(Shared.Time.DateTimeSeconds utcNow, CancellationToken cancellationToken)
	{
		// Each user is processed in turn; the scope created below is disposed at the end of that
		// user's iteration, so the settings reads after it happen under that user's context.
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		foreach (var user in users)
		{
			var userContext = await _userContextFactory.CreateAsync(user, cancellationToken).ConfigureAwait(false);
			using var _ = _userContextScopeFactory.Create(userContext);
			var settings = _globalAppSettings.GetSnapshot();
			var emailReportingStates = settings.GetEmailTimesheetReportingState();
			// Indexed by report id for lookup; stays null when no states were ever stored.
			var emailReportingStatesByIds = emailReportingStates?.ToDictionary(state => state.Id, state => state);
			var reports = settings.GetEmailTimesheetReports();
			var timeZone = settings.GetTimeZoneInfoOrLocal();

			var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

			// A missing report list is treated as empty, so the user is skipped.
			foreach (var report in reports ?? [])
			{
				try
				{
					var emailReportingState = emailReportingStatesByIds?.GetValueOrDefault(report.Id);
					var schedule = Schedule.CreateFromSettings(report.Schedule);
					// Scheduling counts from the last scheduled slot, or from the report's last
					// update if it was never sent. For example, if the schedule yields 08:00 and
					// utcNow is 09:00, the report is due now; if it yields 10:00, it is skipped
					// until a later call.
					var nextUtcTime = schedule.GetNextScheduledUtcTime(emailReportingState?.LastReportScheduledUtcTime ?? report.UpdatedUtcTime, utcNow, timeZone);
					if (nextUtcTime > utcNow)
					{
						continue;
					}

					var email = CreateEmail(report, translation);
					// The report's "today" is the local date of the scheduled slot rather than the
					// current date, so the date range matches the moment the report was due.
					await SendTimesheetMailAsync(email, TimeZoneInfo.ConvertTimeFromUtc(nextUtcTime, timeZone).ToDateOnly(), cancellationToken)
						.ConfigureAwait(false);

					// Stores the scheduled slot, not utcNow, so the next computation continues
					// from the schedule instead of drifting with the time of the call.
					var updatedEmailReportingState = (emailReportingState ?? new TimesheetEmailReportingState(report.Id, null, null)) with
					{
						LastReportScheduledUtcTime = nextUtcTime,
						LastReportSentUtcTime = utcNow
					};

					// Replaces any existing entry for this report id and keeps all others. The
					// local array is reassigned, so later reports in this loop build on it.
					emailReportingStates = emailReportingStates?
						.Where(state => state.Id != emailReportingState?.Id)
							.Append(updatedEmailReportingState)
							.ToArray()
						??
						[updatedEmailReportingState];

					// State is committed after each sent report, and only after a successful send.
					// A report whose send throws keeps its old state and is found due again on the
					// next call.
					using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);
					updater.SetEmailTimesheetReportingState(emailReportingStates);
					await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					// Logs and continues with the next report, so bad settings or a failed send
					// affect only this report.
					_logger.LogError(ex, ex.Message);
				}
			}
		}
	}

	/// <summary>
	/// Builds the date interval, writes the attachment file, sends the mail and removes the file.
	/// </summary>
	public async Task SendTimesheetMailAsync(TimesheetEmail timesheetEmail, DateOnly today, CancellationToken cancellationToken)
	{
		var interval = timesheetEmail.Timesheet.DateRangeType.GetInterval(_globalAppSettings.GetSnapshot(), today);

		// A null result means no file, and the mail is then sent without an attachment.
		var fileName = await _timesheetReportFileGenerator.CreateTempReportFile(timesheetEmail.Timesheet, interval,
		                                                                        timesheetEmail.Email.AttachmentType,
		                                                                        cancellationToken);
		try
		{
			// CSV is sent as text/plain and every other export type as octet-stream. The display
			// name keeps the temporary file's extension.
			var attachment = fileName is null
				? null
				: new Mailing.Attachment()
				{
					FileName = fileName,
					ContentType = timesheetEmail.Email.AttachmentType == Shared.DataExport.ExportType.Csv ? "text/plain" : "application/octet-stream",
					Name = "Timesheet report" + Path.GetExtension(fileName)
				};

			var mail = await _timesheetMailFactory.Create(
				timesheetEmail.Email.Recipients,
				timesheetEmail.Name,
				timesheetEmail.Timesheet.DateRangeType,
				attachment,
				interval,
				_timeProvider.GetUtcDateTimeNow(),
				cancellationToken
			);
			await _mailSender.SendAsync(mail, true, cancellationToken);
		}
		finally
		{
			// Runs whether sending succeeded or threw, so temporary report files do not
			// accumulate.
			if (fileName is not null && File.Exists(fileName))
			{
				File.Delete(fileName);
			}
		}
	}

	/// <summary>
	/// Turns the string-based stored settings into typed parameters. Enum.Parse throws on unknown
	/// names, and the exception reaches the per-report catch.
	/// </summary>
	private TimesheetEmail CreateEmail(TimesheetEmailReportSettings reportSettings, ITranslation translation)
	{
		// "A, B" becomes "A" and "B" after trimming. This parse is case-sensitive, unlike the ones
		// below, and an empty string splits to one empty entry, which Enum.Parse rejects.
		var columnTypes = reportSettings.Timesheet.GroupBy.Split(',', StringSplitOptions.TrimEntries)
			.Select(Enum.Parse<ColumnType>).ToArray();
		var groups = ColumnOptions.GetColumns(translation, columnTypes);
		var attachmentType = Enum.Parse<Shared.DataExport.ExportType>(reportSettings.Email.AttachmentType, true);
		var dateRangeType = Enum.Parse<TimesheetDateRangeType>(reportSettings.Timesheet.DateRangeType, true);
		var totalBy = Enum.Parse<TotalType>(reportSettings.Timesheet.TotalBy, true);
		// The rounding type is parsed only when rounding settings exist.
		var roundingOption = reportSettings.Timesheet.Rounding is not null
			? Enum.Parse<Shared.TimeSheet.RoundingOption>(reportSettings.Timesheet.Rounding.Type, true)
			: Shared.TimeSheet.RoundingOption.None;
		var timesheetParameters = new TimesheetParameters(
			reportSettings.Timesheet.DataSources,
			dateRangeType,
			groups,
			totalBy,
			reportSettings.Timesheet.IncludeFirstLastOccurrence,
			reportSettings.Timesheet.IncludeNotes,
			reportSettings.Timesheet.Rounding == null ? null : new TimesheetRounding(
				reportSettings.Timesheet.Rounding.Accuracy,
				roundingOption,
				reportSettings.Timesheet.Rounding.NeverRoundToZero,
				reportSettings.Timesheet.Rounding.IncludeNotRounded),
			reportSettings.Timesheet.Filter,
			reportSettings.Timesheet.OnlyBillable);
		var timesheetEmailReportEmail = new TimesheetEmailReportEmail(reportSettings.Email.Recipients, attachmentType);
		return new TimesheetEmail(reportSettings.Name, timesheetParameters, timesheetEmailReportEmail);
	}
}
