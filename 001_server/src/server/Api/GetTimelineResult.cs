/*
 * Bundles a timeline with its environment, its owner and whether its update lock is currently
 * held.
 */
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public record GetTimelineResult(
    Timeline Timeline,
    TimelineEnvironment TimelineEnvironment,
    ServerUser Owner,
    bool IsUpdating);
