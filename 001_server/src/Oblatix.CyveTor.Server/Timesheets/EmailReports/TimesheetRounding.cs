/*
 * Timesheet rounding settings, with the rounding kind held as a typed RoundingOption.
 */
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetRounding(
  TimeSpanSeconds Accuracy,
  RoundingOption Type,
  bool NeverRoundToZero,
  bool IncludeNotRounded
);
