/*
 * Converts server connection settings between the legacy CyveTorSettingsServer shape and a
 * JSON-facing shape, and models which timelines a server publishes to. Legacy-to-JSON conversion
 * takes Id from the URL, sets the authentication type to "Windows", and sends each published
 * timeline through SettingsServerTimeline, where a missing home becomes the device home. It then
 * passes through SettingsServerTimelineDto, which writes the device home back as null. The reverse
 * conversion keeps only the URL, credentials, timelines and screenshot flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SettingsServer
{
    public string Id { get; set; }
    public string Url { get; set; }
    public string AuthenticationType { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public int? SyncInterval { get; set; }
    public int? TagRefreshInterval { get; set; }
    public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }
    public SettingsServerTimelineDto[] Timelines { get; set; }
    public bool PublishScreenshots { get; set; }

    /// <summary>
    /// A null or 60 publish interval both store a null SyncInterval, so 60 gives null while 30
    /// gives 30; a null PublishedTimelines leaves Timelines null.
    /// </summary>
    public static SettingsServer CreateServerDtoFromLegacy(CyveTorSettingsServer server, int? publishInterval)
    {
        var id = server.Url;
        return new()
        {
            Id = id,
            Url = server.Url,
            AuthenticationType = "Windows",
            Username = server.Username,
            Password = server.Password,
            AccessToken = null,
            RefreshToken = null,
            SyncInterval = publishInterval is null or 60 ? null : publishInterval,
            TagRefreshInterval = null,
            DefaultRequestHeaders = null,
            Timelines = server.PublishedTimelines?.Select(a =>
            {
                // The round trip through both timeline types means a legacy home of null or
                // "device" ends as a null DTO home, while "server" is kept.
                return SettingsServerTimelineDto.Create(new(a.TimelineType, a.TimelineHome));
            }).ToArray(),
            PublishScreenshots = server.PublishScreenshots,
        };
    }

    /// <summary>
    /// Id, authentication type, tokens, intervals and headers have no legacy counterpart and are
    /// dropped; Home is copied unchanged, so a null DTO home stays null here rather than becoming
    /// "device".
    /// </summary>
    public static CyveTorSettingsServer CreateCyveTorSettingsServerFromJsonServer(SettingsServer server)
    {
        if (server is null)
            return null;

        return new()
        {
            Url = server.Url,
            Username = server.Username,
            Password = server.Password,
            PublishedTimelines = server.Timelines?.Select(a => new CyveTorSettingsServerPublishedTimeline
            {
                TimelineHome = a.Home,
                TimelineType = a.SchemaName,
            }).ToArray(),
            PublishScreenshots = server.PublishScreenshots,
        };
    }
}

#pragma warning disable IDE1006 // Naming Styles
public static class TimelineHome
{
    public static readonly string Device = "device";
    public static readonly string Server = "server";
}
#pragma warning restore IDE1006 // Naming Styles

public class SettingsServerTimeline
{
    public string SchemaName { get; }
    public string Home { get; }

    public SettingsServerTimeline(string schemaName, string home)
    {
        SchemaName = schemaName;
        Home = home ?? DefaultHome;
    }

    /// <summary>
    /// Names and homes both compare case-insensitively, and a null argument home counts as the
    /// default, so a timeline ("Events", "device") includes ("events", null).
    /// </summary>
    public bool Includes(string timelineSchemaName, string home)
    {
        return string.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);
    }

    public static readonly string DefaultHome = TimelineHome.Device;
}

public class SettingsServerTimelineDto
{
    public string SchemaName { get; set; }
    public string Home { get; set; }
    public static SettingsServerTimelineDto Create(SettingsServerTimeline timeline)
    {
        if (timeline is null)
            return null;

        // Home is compared with ==, which is ordinal and case-sensitive, so "device" becomes null
        // while "Device" is kept as is.
        return new()
        {
            SchemaName = timeline.SchemaName,
            Home = timeline.Home == SettingsServerTimeline.DefaultHome
                ? null
                : timeline.Home,
        };
    }
}
