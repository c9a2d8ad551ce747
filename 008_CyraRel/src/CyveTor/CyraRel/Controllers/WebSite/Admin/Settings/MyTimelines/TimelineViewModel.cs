/*
 * One timeline entry for the timelines settings view, with flags for whether it may be deleted or
 * merged. Required members must be set in every object initializer; the username and device name
 * may be null.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public string? Username { get; set; }

    public required string TimelineKey { get; set; }

    public required string SchemaName { get; set; }

    public required string DisplayName { get; set; }

    public required DateTime UpdatedUtcTime { get; set; }

    public required int CurrentChangeId { get; set; }

    public required string Version { get; set; }

    public string? DeviceDisplayName { get; set; }

    public required bool CanDelete { get; set; }

    public required bool CanMerge { get; set; }
}
