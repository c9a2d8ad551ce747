namespace Oblatix.CyveTor.Server.Resources.V3;

/// <summary>
/// A link of an API resource: what it is (<see cref="Relations"/>) and where.
/// </summary>
public class V3Link
{
    public string Rel { get; set; } = string.Empty;
    public string Href { get; set; } = string.Empty;

    public static V3Link Create(string rel, string href) => new() { Rel = rel, Href = href };
}
