using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The name and version of a change log schema, such as CyveTor/Tags 1.0.0.0.
/// </summary>
public record ChangeLogSchemaType(string Name, [property: JsonConverter(typeof(VersionConverter))] Version Version);
