namespace Oblatix.CyveTor.Server.Resources.V3;

/// <summary>
/// The API's home resource: the links a client starts from.
/// </summary>
public class V3HomeResource
{
    public V3Link[] Links { get; set; } = [];
}
