using Oblatix.CyveTor.Server.Resources.V3;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The timelines a client may read, in the API.
/// </summary>
public class V3TimelinesResource
{
    public V3TimelineResource[] Timelines { get; set; } = [];
    public V3Link[] Links { get; set; } = [];
}
