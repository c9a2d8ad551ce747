/*
 * Summarises one report's progress for the diagnostics page. It turns the exception into a flag
 * and a message, and it marks whether any of its timelines failed.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting.Diagnostics;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Diagnostics
{
    public class ReportProgressViewModel
    {
        public string? ReportName { get; private set; }
        public bool HasError { get; private set; }
        public bool HasTimelineError { get; private set; }
        public string? Error { get; private set; }
        public int ProgressPercentage { get; private set; }
        public bool UpToDate { get; private set; }

        public TimelineProgressViewModel[]? Timelines { get; private set; }

        public ReportProgressViewModel(string reportName, int progressPercentage, bool upToDate, Exception? exception, TimelineProgressViewModel[]? timelines)
        {
            ReportName = reportName;
            HasError = exception != null;
            // HasTimelineError is false when timelines is null and true if any timeline has an
            // exception, separately from the report's own HasError.
            HasTimelineError = timelines != null && timelines.Any(x => x.HasError);
            // Only the message of the ExceptionInfo built from the exception is kept, or null when
            // no ExceptionInfo comes back.
            Error = ExceptionInfo.Create(exception)?.Message;
            ProgressPercentage = progressPercentage;
            UpToDate = upToDate;
            Timelines = timelines;
        }
    }
}
