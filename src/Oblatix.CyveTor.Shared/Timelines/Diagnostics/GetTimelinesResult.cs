using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Timelines.Diagnostics;

/// <summary>
/// Timelines read for a client, with all environments they may come from and their owners by user id.
/// </summary>
public record GetTimelinesResult(Timeline[] Timelines, TimelineEnvironment[] TimelineEnvironments, Dictionary<int, ServerUser> Users);
