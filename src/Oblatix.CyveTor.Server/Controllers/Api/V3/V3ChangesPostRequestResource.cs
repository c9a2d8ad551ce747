namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// Changes a tracker posts to its timeline: accepted only where the timeline's last change id, schema and (where
/// given) environment id are the expected ones.
/// </summary>
public class V3ChangesPostRequestResource
{
    public string ExpectedLastChangeId { get; set; } = "";
    public string? ExpectedEnvironmentId { get; set; }
    public V3SchemaResource? Schema { get; set; }
    public V3ChangeResource[] Changes { get; set; } = [];
}
