namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A timeline a tracker publishes from its device: its key (new where not given), name, schema, whether it keeps its
/// changes private and its first properties.
/// </summary>
public class V3TimelinePostRequestResource
{
    public string? TimelineKey { get; set; }
    public string? Name { get; set; }
    public V3SchemaResource? Schema { get; set; }
    public bool IsPrivate { get; set; }
    public V3TimelinePropertyUpdateResource[] Properties { get; set; } = [];
}
