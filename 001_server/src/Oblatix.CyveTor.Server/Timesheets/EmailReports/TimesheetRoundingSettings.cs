/*
 * The same rounding fields as TimesheetRounding, but the kind is plain text.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetRoundingSettings(
  TimeSpanSeconds Accuracy,
  string Type,
  bool NeverRoundToZero,
  bool IncludeNotRounded
);
