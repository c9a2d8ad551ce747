/*
 * Lists timelines for trackers and lets a tracker publish one for its device. Reading gathers
 * timelines, owners and environments through the helper, then builds one resource per timeline
 * with its lock state and modification access. Publishing checks the schema and device id, then
 * under a per-key lock creates the timeline unless one exists that this user may not republish.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.ClientEnvironmentHandling;
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The timelines a tracker reads (<c>GET api/timelines</c>) and publishes from its device (<c>POST api/timelines</c>).
/// </summary>
[Route("api/timelines")]
[Authorize]
public class V3TimelinesController(
    TimelinesControllerHelper timelinesControllerHelper,
    ITimelineService timelineService,
    TimelineLockService timelineLockService,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    IUris uris,
    IUserAccessor userAccessor,
    ServerTagTimelineService serverTagTimelineService,
    ITimelineAuthorizationReader timelineAuthorizationReader) : Controller
{
    [HttpGet]
    [ApiVersion(3)]
    public async Task<V3TimelinesResource> Get(bool ownedOnly, string[]? environmentId, string? schemaName, CancellationToken cancellationToken)
    {
        var result = await timelinesControllerHelper.GetTimelinesAsync(null, ownedOnly, environmentId, schemaName,
            IncludeTimelineSourceType.All, cancellationToken).ConfigureAwait(false);
        // Keys must be distinct, since ToDictionary throws on a repeated id. Environments without
        // an id all share the empty key.
        var environments = result.TimelineEnvironments.ToDictionary(e => e.Environment.EnvironmentId ?? "");
        var resources = new List<V3TimelineResource>();
        // Timelines whose owner is missing from the user map are left out instead of failing the
        // request.
        foreach (var timeline in result.Timelines.Where(t => result.Users.ContainsKey(t.OwnerId)))
        {
            // Modification access is awaited for one timeline at a time. Property values are left
            // out through CreateDefault, and no changes are included.
            resources.Add(V3TimelineResource.Create(uris, userAccessor, result.Users[timeline.OwnerId], timeline,
                environments.GetValueOrDefault(timeline.EnvironmentId), TimelineUpdateState.Get(timelineLockService.IsTimelineLocked(timeline.TimelineKey)),
                V3TimelinePropertyResource.CreateDefault, null, serverTagTimelineService.IsServerTagTimeline(timeline),
                await timelineAuthorizationReader.HasAccessToTimelineAsync(timeline, TimelineAccessType.Modification, cancellationToken).ConfigureAwait(false)));
        }

        return new V3TimelinesResource { Timelines = resources.ToArray(), Links = [V3Link.Create("self", uris.Timelines())] };
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post([FromBody] V3TimelinePostRequestResource resource)
    {
        // A null body, a missing schema or one the server cannot build gives 400.
        var schema = resource?.Schema?.CreateSchema();
        if (schema == null)
        {
            return StatusCode(400, "Unsupported schema.");
        }

        var environment = HttpContext.GetClientEnvironment();
        if (string.IsNullOrEmpty(environment.EnvironmentId))
        {
            return StatusCode(400, "The client environment has no environment id.");
        }

        var user = userAccessor.User;
        // Without a given key a new GUID becomes the key, so the existence check below can only
        // find a key the client chose.
        var timelineKey = string.IsNullOrEmpty(resource!.TimelineKey) ? Guid.NewGuid().ToString() : resource.TimelineKey;
        // Waits up to 10 seconds for the key's lock. CancellationToken.None here and in the calls
        // below means a dropped request does not abandon the lock wait or the creation midway.
        using (await timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false))
        {
            var existing = await timelineService.GetTimelineAsync(timelineKey, CancellationToken.None).ConfigureAwait(false);
            // An existing timeline is replaced only when the helper allows this user to republish
            // it; otherwise the answer is 409.
            if (existing != null && !timelinesControllerHelper.CanTimelineBeRepublished(existing, user.UserId))
            {
                return StatusCode(409, "Timeline exists already.");
            }

            // The updates start empty and are applied to an empty property set, so the new
            // timeline holds only the posted properties.
            var properties = TimelinePropertyUpdates.Empty;
            foreach (var property in resource.Properties)
            {
                properties = properties.Set(property.Name, property.Value, property.ValueHash, true);
            }

            var timeline = await timelineService.CreateTimelineAsync(
                CreateTimeline.Device(timelineKey, environment, user.UserId, resource.Name, schema, properties.ApplyTo([]), resource.IsPrivate),
                CancellationToken.None).ConfigureAwait(false);
            var timelineEnvironment = await timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, CancellationToken.None).ConfigureAwait(false);
            // The creator gets modification access and the update state of an unlocked timeline.
            // The lock is released only after this response has been built.
            return StatusCode(201, V3TimelineResource.Create(uris, userAccessor, user, timeline, timelineEnvironment, TimelineUpdateState.Get(false),
                V3TimelinePropertyResource.CreateDefault, null, serverTagTimelineService.IsServerTagTimeline(timeline), true));
        }
    }
}
