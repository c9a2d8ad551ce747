namespace Oblatix.CyveTor.Shared.Reporting.Diagnostics;

/// <summary>
/// The owner of a timeline that reports are made from.
/// </summary>
public record ReportTimelineOwner(int UserId, string DisplayName);
