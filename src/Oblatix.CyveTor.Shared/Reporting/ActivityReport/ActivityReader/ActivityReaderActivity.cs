using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// An activity as read: its times (local), the key and name of its group or tag combination, its notes and whether it
/// is a draft.
/// </summary>
public record ActivityReaderActivity(ActivityKey Key, DateTime StartTime, DateTime EndTime, string? GroupKey, string? Name, string? Notes,
    TagActivityStatus Status);
