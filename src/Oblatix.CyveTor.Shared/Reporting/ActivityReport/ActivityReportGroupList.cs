namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport;

/// <summary>
/// The tag combination of a tag activity: its key (the tags joined, as shown) and its tags in order.
/// </summary>
public record ActivityReportGroupList(string Key, string[] Tags);
