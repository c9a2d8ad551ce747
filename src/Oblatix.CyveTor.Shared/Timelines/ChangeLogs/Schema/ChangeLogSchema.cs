namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// What a timeline's change log holds: its schema type and, for a schema made from a base schema (Group or
/// GroupList), the base's type, whose entities (groups, group lists, activities) it shares.
/// </summary>
public record ChangeLogSchema(ChangeLogSchemaType Type, ChangeLogSchemaType? BaseType = null)
{
    public ChangeLogSchema CreateInherited(string name, Version version) => new(new ChangeLogSchemaType(name, version), Type);
}
