namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// One property update a tracker posts: set the value (no action) or delete the property (action "delete").
/// </summary>
public class V3TimelinePropertyUpdateResource
{
    public string Name { get; set; } = "";
    public string? Value { get; set; }
    public string? ValueHash { get; set; }
    public string? Action { get; set; }
}
