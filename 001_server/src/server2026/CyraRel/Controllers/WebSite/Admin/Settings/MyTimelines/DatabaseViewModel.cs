/*
 * Holds the data for displaying one timeline database on an admin settings page: its owners,
 * device, timeline count, last UTC update, versions, rename and delete permissions, whether it
 * lives on the server, and nested timeline and screenshot diagnostic view models.
 */
using Oblatix.CyveTor.Server.Screenshots;
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class DatabaseViewModel
{
    public string DatabaseId { get; set; }

    public string[] UserDisplayNames { get; set; }

    public string DeviceDisplayName { get; set; }

    public int NoOfTimelines { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    public string[] Versions { get; set; }

    public bool CanRename { get; set; }

    public bool CanDelete { get; set; }

    public bool IsServerDatabase { get; set; }

    public TimelineViewModel[] Timelines { get; set; }

    public ScreenshotsDiagnosticsViewModel[] ScreenshotsDiagnostics { get; set; }
}
