namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The known change log schemas: the base schemas Group and GroupList and the trackers' and server's timeline types.
/// </summary>
public static class ChangeLogSchemas
{
    private static readonly Version Version1 = new(1, 0, 0, 0);

    public static readonly ChangeLogSchema Group = new(new ChangeLogSchemaType("CyveTor/Group", Version1));
    public static readonly ChangeLogSchema GroupList = new(new ChangeLogSchemaType("CyveTor/GroupList", Version1));
    public static readonly ChangeLogSchema Application = Group.CreateInherited("CyveTor/Applications", Version1);
    public static readonly ChangeLogSchema Document = Group.CreateInherited("CyveTor/Documents", Version1);
    public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited("CyveTor/ComputerUsage", Version1);
    public static readonly ChangeLogSchema Tag = GroupList.CreateInherited("CyveTor/Tags", Version1);
    public static readonly ChangeLogSchema AutoTag = GroupList.CreateInherited("CyveTor/AutoTags", Version1);

    private static readonly Dictionary<string, string> DisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        [Application.Type.Name] = "Applications",
        [Document.Type.Name] = "Documents",
        [ComputerUsage.Type.Name] = "Computer usage",
        [Tag.Type.Name] = "Tags",
        [AutoTag.Type.Name] = "Auto tags",
    };

    /// <summary>
    /// The display name of a known schema, by its name or its display name; null for any other name.
    /// </summary>
    public static string? GetDisplayName(string name) =>
        DisplayNames.GetValueOrDefault(name) ?? DisplayNames.Values.FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
}
