/*
 * Turns a timeline, and the facts the caller has gathered about it, into its API form with the
 * links a client follows next. Links to the change log and activities exist only when the timeline
 * has a public change log.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A timeline in the API: what it is, whose and from which device, the state of its public change log, its
/// properties, the changes asked for and links to its change log and properties.
/// </summary>
public class V3TimelineResource
{
    public string TimelineKey { get; set; } = "";
    public string PublishKey { get; set; } = "";
    public string? Name { get; set; }
    public V3SchemaResource Schema { get; set; } = new();
    public int OwnerId { get; set; }
    public string OwnerName { get; set; } = "";
    /// <summary>
    /// True only when a user is signed in and that user owns the timeline.
    /// </summary>
    public bool IsOwnTimeline { get; set; }
    public string EnvironmentId { get; set; } = "";
    public string? DeviceDisplayName { get; set; }
    /// <summary>
    /// Master and ConnectionState hold enum member names as text, from ToString.
    /// </summary>
    public string Master { get; set; } = "";
    public bool IsPrivate { get; set; }
    public string ConnectionState { get; set; } = "";
    public string? Timestamp { get; set; }
    public string? LastChangeId { get; set; }
    /// <summary>
    /// Null when the timeline has no public change log.
    /// </summary>
    public long? ChangeCount { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string? UpdateState { get; set; }
    public bool IsServerTagTimeline { get; set; }
    public bool HasModificationAccess { get; set; }
    /// <summary>
    /// Filled through the caller's createProperty delegate, which decides whether property values
    /// are sent.
    /// </summary>
    public V3TimelinePropertyResource[] Properties { get; set; } = [];
    /// <summary>
    /// Null unless the caller passes changes; an empty sequence gives an empty array.
    /// </summary>
    public V3ChangeResource[]? Changes { get; set; }
    public V3Link[] Links { get; set; } = [];

    /// <summary>
    /// OwnerId and OwnerName come from the owner argument, while IsOwnTimeline compares against
    /// timeline.OwnerId. Callers must therefore pass the timeline's actual owner. updateState and
    /// the access flag are copied as given.
    /// </summary>
    public static V3TimelineResource Create(IUris uris, IUserAccessor userAccessor, ServerUser owner, Timeline timeline,
        TimelineEnvironment? timelineEnvironment, string? updateState, Func<TimelineProperty, V3TimelinePropertyResource> createProperty,
        IEnumerable<Change>? changes, bool isServerTagTimeline, bool hasTimelineModificationAccess)
    {
        // Self and property-edit links are present on every timeline.
        var links = new List<V3Link> { V3Link.Create(Relations.Self, uris.Timeline(timeline.TimelineKey)), V3Link.Create(Relations.EditProperties, uris.TimelineProperties(timeline.TimelineKey)) };
        if (timeline.PublicChangeLog != null)
        {
            // GetChanges and AddChanges point to the same URI under two relations.
            links.Add(V3Link.Create(Relations.GetChanges, uris.TimelineChanges(timeline.TimelineKey)));
            links.Add(V3Link.Create(Relations.AddChanges, uris.TimelineChanges(timeline.TimelineKey)));
            // The activities endpoint reads the public change log's index, so its link is offered
            // only here.
            links.Add(V3Link.Create(Relations.Activities, uris.TimelineActivities(timeline.TimelineKey)));
        }

        // Timestamp and LastChangeId are formatted strings or null. UpdatedUtcTime comes from the
        // timeline's last update.
        return new V3TimelineResource
        {
            TimelineKey = timeline.TimelineKey,
            PublishKey = timeline.PublishKey,
            Name = timeline.Name,
            Schema = V3SchemaResource.Create(timeline.Schema),
            OwnerId = owner.UserId,
            OwnerName = owner.DisplayName,
            IsOwnTimeline = userAccessor.HasValue && userAccessor.User.UserId == timeline.OwnerId,
            EnvironmentId = timeline.EnvironmentId,
            DeviceDisplayName = timelineEnvironment?.DeviceDisplayName,
            Master = timeline.Master.ToString(),
            IsPrivate = timeline.IsPrivate,
            ConnectionState = timeline.GetConnectionState().ToString(),
            Timestamp = timeline.Timestamp?.Format(),
            LastChangeId = timeline.GetLastChangeId()?.Format(),
            ChangeCount = timeline.PublicChangeLog?.ChangeCount,
            UpdatedUtcTime = timeline.LastUpdate.UpdatedUtcTime,
            UpdateState = updateState,
            IsServerTagTimeline = isServerTagTimeline,
            HasModificationAccess = hasTimelineModificationAccess,
            Properties = timeline.Properties.Select(createProperty).ToArray(),
            Changes = changes?.Select(V3ChangeResource.Create).ToArray(),
            Links = links.ToArray(),
        };
    }
}
