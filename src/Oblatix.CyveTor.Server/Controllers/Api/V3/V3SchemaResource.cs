using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A change log schema in the API: its name and version, and for a schema the server does not know, the base schema
/// (Group or GroupList) it is made from.
/// </summary>
public class V3SchemaResource
{
    public string? Name { get; set; }
    public Version? Version { get; set; }
    public string? BaseName { get; set; }
    public Version? BaseVersion { get; set; }

    public static V3SchemaResource Create(ChangeLogSchema schema) => new()
    {
        Name = schema.Type.Name,
        Version = schema.Type.Version,
        BaseName = schema.BaseType?.Name,
        BaseVersion = schema.BaseType?.Version,
    };

    /// <summary>
    /// The schema, or null where there is no name or no such base schema.
    /// </summary>
    public ChangeLogSchema? CreateSchema() => ChangeLogSchemaHelper.Get(Name, Version, BaseName, BaseVersion);
}
