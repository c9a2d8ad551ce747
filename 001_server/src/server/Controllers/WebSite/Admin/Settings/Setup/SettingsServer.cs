/*
 * Converts server connection settings between the legacy CyveTorSettingsServer shape and the
 * JSON-facing SettingsServer, and models published timelines that have a default home. Each legacy
 * timeline passes through SettingsServerTimeline, which fills a missing home with "device". It
 * then passes through SettingsServerTimelineDto, which writes that default back as null, so a
 * default home is stored as an absent value. Converting back to the legacy shape keeps only the
 * URL, credentials, screenshot flag and timelines. Id, authentication type, tokens, intervals and
 * headers are not carried over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup
{
    public class SettingsServer
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string AuthenticationType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public int? SyncInterval { get; set; }
        public int? TagRefreshInterval { get; set; }
        public KeyValuePair<string, string>[]? DefaultRequestHeaders { get; set; }
        public SettingsServerTimelineDto[]? Timelines { get; set; }
        public bool PublishScreenshots { get; set; }

        /// <summary>
        /// Authentication is fixed to "Windows", and tokens, tag refresh interval and headers start
        /// empty. A publish interval of 60, or none at all, is stored as a null SyncInterval. Any
        /// other value is kept, so 30 stays 30.
        /// </summary>
        public static SettingsServer CreateServerDtoFromLegacy(CyveTorSettingsServer server, int? publishInterval)
        {
            // The URL serves as the Id, so two legacy servers with the same URL get the same Id.
            var id = server.Url;
            return new SettingsServer
                   {
                       Id = id,
                       Url = server.Url,
                       AuthenticationType = "Windows",
                       Username = server.Username,
                       Password = server.Password,
                       AccessToken = null,
                       RefreshToken = null,
                       SyncInterval = (!publishInterval.HasValue || publishInterval.Value == 60) ? null : publishInterval,
                       TagRefreshInterval = null,
                       DefaultRequestHeaders = null,
                       Timelines = server.PublishedTimelines?.Select(t => SettingsServerTimelineDto.Create(new SettingsServerTimeline(t.TimelineType!, t.TimelineHome))).ToArray(),
                       PublishScreenshots = server.PublishScreenshots
                   };
        }

        /// <summary>
        /// A null server gives null. Each timeline's Home is copied as it is, null included, rather
        /// than filled with the default.
        /// </summary>
        public static CyveTorSettingsServer? CreateCyveTorSettingsServerFromJsonServer(SettingsServer? server)
        {
            return server == null ? null : new CyveTorSettingsServer
                                           {
                                               Url = server.Url,
                                               Username = server.Username,
                                               Password = server.Password,
                                               PublishScreenshots = server.PublishScreenshots,
                                               PublishedTimelines = server.Timelines?.Select(x => new CyveTorSettingsServerPublishedTimeline
                                                                                                  {
                                                                                                      TimelineHome = x.Home,
                                                                                                      TimelineType = x.SchemaName,
                                                                                                  }).ToArray(),
                                           };
        }
    }

    /// <summary>
    /// The two home values a timeline can name; Device is the default that SettingsServerTimeline
    /// applies.
    /// </summary>
    public static class TimelineHome
    {
        public static readonly string Device = "device";
        public static readonly string Server = "server";
    }

    public class SettingsServerTimeline
    {
        public static readonly string DefaultHome = TimelineHome.Device;

        public SettingsServerTimeline(string schemaName, string? home)
        {
            SchemaName = schemaName;
            // A null home becomes "device", so Home is never null after construction.
            Home = home ?? DefaultHome;
        }

        public string SchemaName { get; }
        public string Home { get; }

        /// <summary>
        /// Matches when both the schema name and the home are equal ignoring case, with a null home
        /// treated as the default. For example, ("Apps", null) includes ("apps", "DEVICE") but not
        /// ("apps", "server").
        /// </summary>
        public bool Includes(string timelineSchemaName, string? home)
        {
            return string.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SettingsServerTimelineDto
    {
        public string SchemaName { get; set; }
        public string? Home { get; set; }

        /// <summary>
        /// A null timeline gives null. A home equal to DefaultHome is written as null; this
        /// comparison is exact and case-sensitive, so "Device" in other casing is kept as it is.
        /// </summary>
        public static SettingsServerTimelineDto? Create(SettingsServerTimeline? timeline)
        {
            return timeline == null
                       ? null
                       : new SettingsServerTimelineDto
                         {
                             SchemaName = timeline.SchemaName,
                             Home = timeline.Home == SettingsServerTimeline.DefaultHome ? null : timeline.Home
                         };
        }
    }
}
