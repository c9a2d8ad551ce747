/*
 * Converts between a change-log Change and its JSON form. Create fills every field for responses,
 * while CreateChange reads only entity type, entity id, change type and values, so any id, time or
 * author a client posts is dropped and left for the server to set. The change type is written as a
 * camel-case string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A change of a timeline's change log in the API. Clients post changes without id, time and author; the server
/// gives them.
/// </summary>
public class V3ChangeResource
{
    public string? ChangeId { get; set; }
    public string EntityType { get; set; } = "";
    public int EntityId { get; set; }
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public ChangeType Type { get; set; }
    public Dictionary<string, object?>? Values { get; set; }
    public DateTime? CreatedUtcTime { get; set; }
    public CreatedByStamp? CreatedBy { get; set; }

    public static V3ChangeResource Create(Change change) => new()
    {
        ChangeId = change.ChangeId?.Format(),
        EntityType = change.EntityTypeName,
        EntityId = change.EntityId,
        Type = change.Type,
        Values = change.Values?.ToDictionary(v => v.Key, v => v.Value),
        CreatedUtcTime = change.CreatedUtcTime,
        CreatedBy = change.CreatedBy,
    };

    /// <summary>
    /// Throws ArgumentValidationException for a null, empty or whitespace entity type. Null values
    /// stay null rather than becoming an empty value set.
    /// </summary>
    public Change CreateChange()
    {
        if (string.IsNullOrWhiteSpace(EntityType))
        {
            throw new ArgumentValidationException("A change has no entity type.");
        }

        return new Change(EntityType, EntityId, Type, Values == null ? null : new EntityValues(Values));
    }
}
