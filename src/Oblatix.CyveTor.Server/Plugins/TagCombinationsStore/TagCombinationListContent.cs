using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

/// <summary>
/// One stored tag combination list: its id and its content, JSON text; <see cref="Timestamp"/> and
/// <see cref="UpdatedUtcTime"/> come from the stored document.
/// </summary>
public record TagCombinationListContent(string Id, string Content)
{
    [JsonIgnore]
    public RandomSequence? Timestamp { get; init; }

    [JsonIgnore]
    public DateTime UpdatedUtcTime { get; init; }
}
