using System.ComponentModel.DataAnnotations;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Property changes to apply to a timeline: values to set and names to delete, the last change of a name winning.
/// </summary>
public record TimelinePropertyUpdates(IReadOnlyDictionary<string, TimelineProperty?> Updates)
{
    public static TimelinePropertyUpdates Empty { get; } = new(new Dictionary<string, TimelineProperty?>());

    /// <summary>
    /// Sets the property; <paramref name="valueHash"/> is computed where not given and, with
    /// <paramref name="validateHash"/>, a given one must be the value's.
    /// </summary>
    public TimelinePropertyUpdates Set(string name, string? value, string? valueHash, bool validateHash)
    {
        var property = TimelineProperty.Create(name, value);
        if (validateHash && valueHash != null && valueHash != property.ValueHash)
        {
            throw new ValidationException($"The value hash of property '{name}' does not match its value.");
        }

        return With(name, valueHash == null ? property : property with { ValueHash = valueHash });
    }

    public TimelinePropertyUpdates Delete(string name) => With(name, null);

    public TimelineProperty[] ApplyTo(IEnumerable<TimelineProperty> properties)
    {
        var result = properties.ToDictionary(p => p.Name);
        foreach (var (name, property) in Updates)
        {
            if (property == null)
            {
                result.Remove(name);
            }
            else
            {
                result[name] = property;
            }
        }

        return result.Values.OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
    }

    private TimelinePropertyUpdates With(string name, TimelineProperty? property) =>
        new(new Dictionary<string, TimelineProperty?>(Updates) { [name] = property });
}
