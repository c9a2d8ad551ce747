namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// Property updates a tracker posts to its timeline, with the timeline timestamp it last read.
/// </summary>
public class V3TimelinePropertiesPostRequestResource
{
    public string? Timestamp { get; set; }
    public V3TimelinePropertyUpdateResource[] Properties { get; set; } = [];
}
