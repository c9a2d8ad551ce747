using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A timeline property in the API: its name and value hash, and its value where the client asked for it.
/// </summary>
public class V3TimelinePropertyResource
{
    public string Name { get; set; } = "";
    public string ValueHash { get; set; } = "";
    public string? Value { get; set; }

    public static V3TimelinePropertyResource CreateDefault(TimelineProperty property) => new() { Name = property.Name, ValueHash = property.ValueHash };

    /// <summary>
    /// Gives properties with their values, but not those whose value hash the client says it knows.
    /// </summary>
    public static Func<TimelineProperty, V3TimelinePropertyResource> CreateWithAllPropertyValues(string[]? knownPropertyValueHashes)
    {
        var known = new HashSet<string>(knownPropertyValueHashes ?? [], StringComparer.Ordinal);
        return property =>
        {
            var resource = CreateDefault(property);
            resource.Value = known.Contains(property.ValueHash) ? null : property.Value;
            return resource;
        };
    }
}
